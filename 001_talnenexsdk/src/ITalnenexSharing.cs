/*
 * Declares a single operation for sharing a text message, leaving delivery to implementers.
 */
namespace talnenex_sdk
{
    public interface ITalnenexSharing
    {
        void ShareString(string msg);
    }
}
