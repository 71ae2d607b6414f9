/*
 * Header names kept as shared constants. Origin, Authorization and Cookie are standard HTTP
 * headers, while the rest are custom names with mixed casing and underscore styles.
 */
namespace ValmeTra.Constants
{
    static class Headers
    {
        public const string CustomerId = "customer_id";
        public const string CustomerIp = "customer_ip";
        public const string CustomerPublicIp = "CustomerPublicIp";
        public const string Origin = "Origin";
        public const string Token = "Token";
        public const string Authorization = "Authorization";
        public const string Cookie = "Cookie";
        public const string AgentVersion = "AgentVersion";
        public const string UpdateFileVersion = "UpdateFileVersion";
        public const string Csrf = "Csrf";
    }
}
