namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// Special stages of parse operation 
    /// </summary>
    enum ParsingStage 
    {
        /// <summary>
        /// Progress of a parse operation.
        /// </summary>
        NotSarted,
        Parsing,
        Ended
    }
}
