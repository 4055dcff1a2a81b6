namespace TALRORO.Common.Util
{
    /// <summary>
    /// Whether this start came from the Run value ("&lt;exe&gt;" autorun) that the System Options
    /// page writes: App sets it at each start, and the logon page then logs on by itself.
    /// </summary>
    public class SetAutorunWhenReboot
    {
        public static bool IsAutoRunWhenReboot { get; set; }
    }
}
