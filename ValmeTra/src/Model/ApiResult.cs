namespace ValmeTra.Model
{
    /// <summary>
    /// Reply sent to the service for each directory request or command.
    /// </summary>
    public class ApiResult : BooleanResult
    {
        public string? Command { get; set; }
        public object? Data { get; set; }
    }
}
