namespace TALRORO.DriveMapping.Code.ActivatorClass
{
}
