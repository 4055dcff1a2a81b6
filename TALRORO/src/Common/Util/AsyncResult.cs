namespace TALRORO.Common.Util
{
    /// <summary>
    /// Outcome of a background call: the value, the API status code and a message.
    /// </summary>
    public class AsyncResult<T>
    {
        public T Result { get; set; }

        public int StatusCode { get; set; }

        public string Description { get; set; }
    }
}
