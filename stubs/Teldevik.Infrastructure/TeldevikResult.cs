// Stand-in for the outside Teldevik.Infrastructure library, which cannot be had: the result
// envelope that services, the REST calls and the SignalR hub hand back.
using System.Text.Json.Serialization;

namespace Teldevik.Infrastructure;

/// <summary>The outcome of an operation: success, or the errors that stopped it.</summary>
public class TeldevikResult
{
    public bool Success { get; set; }
    public List<string> Errors { get; set; } = [];

    [JsonIgnore]
    public Exception? InnerException { get; set; }

    /// <summary>A successful result.</summary>
    public TeldevikResult() => Success = true;

    /// <summary>A failed result with one error.</summary>
    public TeldevikResult(string error) => Errors.Add(error);

    /// <summary>A failed result caused by an exception, whose message becomes the error.</summary>
    public TeldevikResult(Exception ex)
    {
        InnerException = ex;
        Errors.Add(ex.Message);
    }
}

/// <summary>The outcome of an operation that yields a value.</summary>
public class TeldevikResult<T> : TeldevikResult
{
    public T? Data { get; set; }

    public TeldevikResult() { }

    public TeldevikResult(T data) => Data = data;

    public TeldevikResult(string error) : base(error) { }

    public TeldevikResult(Exception ex) : base(ex) { }
}
