/*
 * The result wrapper returned by ApiService.GetAsync. Ok carries the deserialized value with
 * StatusCode 200; Error carries a message, leaves Response at its default and uses StatusCode 500,
 * whatever the actual HTTP status was.
 */
using Newtonsoft.Json;

namespace VelvaRix.App.Services
{
    public class ResponseModel<T>
    {
        public T Response { get; set; }
        public string Message { get; set; }
        public int StatusCode { get; set; }
        public bool IsSuccess { get; set; }
        public static ResponseModel<T> Error(string message) =>
            new ResponseModel<T>()
            {
                IsSuccess = false,
                Message = message,
                Response = default,
                StatusCode = 500
            };

        public static ResponseModel<T> Ok(T result) =>
            new ResponseModel<T>()
            {
                IsSuccess = true,
                Message = string.Empty,
                Response = result,
                StatusCode = 200
            };
    }
}
