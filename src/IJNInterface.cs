/*
 * Handler signature that JNServer calls for each named invoke target.
 */
namespace Obnora.JNInterface
{
    public delegate JNReturnMessage IJNInterface(JNInvokeMessage invokeMessage);

}
