namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// The user settings of the drive mapped
    /// </summary>
    public enum DriveMappingSettingUser
    {
        /// <summary>
        /// Which users a mapped drive applies to.
        /// </summary>
        AllUser,
        SpecifiedUser,
        SubGroup,
        History
    }
}
