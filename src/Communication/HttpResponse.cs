namespace Com.HP.App.Device.Communication
{
    public class HttpResponse
    {
        #region Public members
        public HttpResponse(string responseCode) : this(responseCode, null)
        {
        }

        public HttpResponse(string responseCode, byte[] responseData)
        {
            ResponseCode = responseCode;
            ResponseData = responseData;
        }

        /// <summary>
        /// The HTTP status as digits, or "904" where the device could not be reached.
        /// </summary>
        public string ResponseCode { get; private set; }

        public byte[] ResponseData { get; private set; }
        #endregion
    }
}
