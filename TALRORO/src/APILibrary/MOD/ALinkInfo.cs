namespace TALRORO.APILibrary.MOD
{
    /// <summary>
    /// A link made for a file or folder (APIUtil.CreateALink).
    /// </summary>
    public class ALinkInfo
    {
        public string ShareURL { get; set; }
    }
}
