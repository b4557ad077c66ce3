using System;

namespace BriroTix.Managers.ActivationManagers.Common.Core
{
    /// <summary>
    /// Holds the trial start date and whether no start date was cached before the lookup.
    /// </summary>
    public class TrialRegisterTimeResult
    {
        private DateTime registerTime;

        private bool isNewRegistration;

        public DateTime GetRegisterTime() => this.registerTime;

        public void SetRegisterTime(DateTime value)
        {
            this.registerTime = value;
        }

        public bool GetIsNewRegistration() => this.isNewRegistration;

        public void SetIsNewRegistration(bool value)
        {
            this.isNewRegistration = value;
        }
    }
}
