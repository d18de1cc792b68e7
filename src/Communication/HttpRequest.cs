namespace Com.HP.App.Device.Communication
{
    public class HttpRequest
    {
        public enum MethodFilter
        {
            GET,
            POST,
            PUT,
            DELETE
        }

        #region Private members
        private string m_password;
        #endregion

        #region Public members
        public HttpRequest(string uri) : this(uri, null)
        {
        }

        public HttpRequest(string uri, string data)
        {
            Uri = uri;
            Data = data;
            Method = MethodFilter.GET;
            ConnectionTimeout = -1;
        }

        public string Uri { get; set; }

        public string Data { get; set; }

        public MethodFilter Method { get; set; }

        /// <summary>
        /// Milliseconds; -1 keeps the client's own timeout.
        /// </summary>
        public int ConnectionTimeout { get; set; }

        public string Password
        {
            get
            {
                return m_password;
            }
            set
            {
                m_password = value;
                if (value != null)
                {
                    PasswordSet = true;
                }
            }
        }

        public bool PasswordSet { get; private set; }
        #endregion
    }
}
