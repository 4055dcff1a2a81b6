namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// Outcome of a call: Result tells success, status carries the server's RETURN_STATUS (or a
    /// local code), Description the text to show, ObjValue the data.
    /// </summary>
    public class FuncResult<T>
    {
        public bool Result { get; set; }
        public int status { get; set; }
        public string Description { get; set; }
        public T ObjValue { get; set; }
    }
}
