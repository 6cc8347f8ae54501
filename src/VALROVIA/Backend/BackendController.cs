namespace VALROVIA.Backend
{
    public static class BackendController
    {
        /// <summary>
        /// The error body the backend answers with, e.g. {"errorCode": 401}.
        /// </summary>
        public class RalvaniaBackendException
        {
            public int errorCode;
        }
    }
}
