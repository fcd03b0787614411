/*
 * Empty exception types; VhdApiNotAvailableException derives from VhdApiException.
 */
namespace MountToolLib
{
    
    public class VhdApiException : System.ApplicationException
    {
    }

    
    public class VhdApiNotAvailableException : VhdApiException
    {
    }
}
