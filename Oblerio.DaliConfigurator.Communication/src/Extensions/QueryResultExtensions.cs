/*
 * Guards for QueryResult: IsValid needs result code 0 and at least length data bytes, while
 * IsValidWithError needs only a matching code; a null result gives false.
 */
namespace Oblerio.DaliConfigurator.Communication.Extensions
{
    using Oblerio.DaliConfigurator.Communication.Mailbox;

    public static class QueryResultExtensions
    {
        public static bool IsValid(this QueryResult res, int length)
        {
            return ((res != null) && (res.ResponseData != null)) && ((res.ResponseData.Length >= length) && (res.ResultCode == 0));
        }

        public static bool IsValidWithError(this QueryResult res, byte resultCode)
        {
            return ((res != null) && (res.ResultCode == resultCode));
        }
    }
}
