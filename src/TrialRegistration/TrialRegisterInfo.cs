/*
 * Carries the result of GetTrialRegisterTimeAsync: the trial start time, and whether this machine
 * had no cached start time before that call.
 */
using System;

namespace TrialRegistration
{
    public class TrialRegisterInfo
    {
        private DateTime _registerTime;
        private bool _isNewRegistration;

        public DateTime GetRegisterTime()
        {
            return _registerTime;
        }

        public void SetRegisterTime(DateTime value)
        {
            _registerTime = value;
        }

        public bool GetIsNewRegistration()
        {
            return _isNewRegistration;
        }

        public void SetIsNewRegistration(bool value)
        {
            _isNewRegistration = value;
        }
    }
}
