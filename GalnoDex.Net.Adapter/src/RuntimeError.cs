namespace GalnoDex.Net.Adapter;

/// <summary>
/// An error reported by the runtime in an <see cref="Ack"/>.
/// </summary>
public class RuntimeError
{
	/// <summary>
	/// Both parts are nullable, so callers must handle a missing message or stack.
	/// </summary>
	public RuntimeError(string? message, string? stack)
	{
		Message = message;
		Stack   = stack;
	}

	public string? Message { get; }

	public string? Stack { get; }
}
