namespace BriroTix.Common {
    /// <summary>
    /// Plain holder. The flags start false and the text starts null until they are set.
    /// </summary>
    public class StatusData {
        private bool _firstFlag;
        private bool _secondFlag;
        private bool _thirdFlag;

        private string _text;

        public bool GetFirstFlag() {
            return _firstFlag;
        }

        public void SetFirstFlag(bool value) {
            _firstFlag = value;
        }

        public bool GetSecondFlag() {
            return _secondFlag;
        }

        public void SetSecondFlag(bool value) {
            _secondFlag = value;
        }

        public bool GetThirdFlag() {
            return _thirdFlag;
        }

        public void SetThirdFlag(bool value) {
            _thirdFlag = value;
        }

        public string GetText() {
            return _text;
        }

        public void SetText(string value) {
            _text = value;
        }
    }
}
