/*
 * String constants naming packet direction: outgoing "send" and incoming "Recived".
 */
namespace Quavolix.Communicate.Component.Log
{
    public class PackageType
    {
        public static string Send = "send";
        public static string Recived = "Recived";
    }
}
