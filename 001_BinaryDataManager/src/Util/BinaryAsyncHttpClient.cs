namespace BinaryDataManager.Util
{
    public enum HttpResponseType
    {
        None,
        Text,
        Json,
        Document,
        RawData
    }

    /// <summary>
    /// Receives control once an HTTP response is ready.
    /// </summary>
    interface OnResponseCallback
    {
        void onHttpResponse();
    }
}
