/*
 * Device API result envelope (success flag, message, typed payload) and the access and refresh
 * token pair.
 */
namespace BRIVOVIO.Share.Dtos
{
    public class ApiResult<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }

    public class ApiResponse
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
