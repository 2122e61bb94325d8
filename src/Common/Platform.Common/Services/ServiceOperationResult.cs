/*
 * The outcome of a service operation: a new instance counts as success, Failure clears Succeeded
 * and sets a message, and the generic form adds a payload in Data.
 */
namespace SolviLix.Platform.Common.Services
{
    public class ServiceOperationResult
    {
        public bool Succeeded { get; set; } = true;

        public string Message { get; set; }

        public static ServiceOperationResult Success() => new ServiceOperationResult();

        public static ServiceOperationResult Failure(string message) => new ServiceOperationResult { Succeeded = false, Message = message };
    }

    public class ServiceOperationResult<T> : ServiceOperationResult
    {
        public T Data { get; set; }
    }
}
