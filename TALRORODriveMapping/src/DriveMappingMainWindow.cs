/*
 * Declares a parameterless void delegate type for dispatching callbacks.
 */
namespace TALRORO.DriveMapping
{
    public delegate void DelegateDispatcher();
}
