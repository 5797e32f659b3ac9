/*
 * An InvalidOperationException whose message lists the target, operation, detail, optional code
 * and note. It then adds one line for each exception in the inner chain, giving its type, message,
 * any native error code and its HRESULT, plus an extra line when access was denied anywhere in
 * that chain.
 */
using System;
using System.ComponentModel;
using System.Text;

internal sealed class ProcessOperationException : InvalidOperationException
{
	private string operation;

	private string target;

	internal ProcessOperationException(string operation, string target, string detail, Exception inner = null, int? code = default(int?), string note = null)
		: base(BuildMessage(operation, target, detail, inner, code, note), inner)
	{
		this.SetOperation(operation);
		SetTarget(target);
	}

	internal string GetOperation()
	{
		return operation;
	}

	private void SetOperation(string value)
	{
		operation = value;
	}

	internal string GetTarget()
	{
		return target;
	}

	private void SetTarget(string value)
	{
		target = value;
	}

	internal static bool IsAccessDenied(Exception exception)
	{
		Exception current = exception;
		while (current != null)
		{
			Win32Exception win32 = current as Win32Exception;
			// Access denied means UnauthorizedAccessException, native error 5 or 1260, or HRESULT
			// -2147024891 (0x80070005); the walk moves through InnerException from the outer
			// exception inward.
			if (current is UnauthorizedAccessException || (win32 != null && (win32.NativeErrorCode == 5 || win32.NativeErrorCode == 1260)) || current.HResult == -2147024891)
			{
				break;
			}
			current = current.InnerException;
		}
		// current is non-null only when the loop broke on a match, so a null exception gives
		// false.
		return current != null;
	}

	private static string BuildMessage(string operation, string target, string detail, Exception inner, int? code, string note)
	{
		StringBuilder message = new StringBuilder();
		message.AppendLine(Strings.Get(-281367707) + target);
		message.AppendLine(Strings.Get(-281367726) + operation);
		message.AppendLine(Strings.Get(-281367739) + detail);
		if (code.HasValue)
		{
			message.AppendLine(Strings.Get(-281367754) + code.Value);
		}
		if (!string.IsNullOrWhiteSpace(note))
		{
			message.AppendLine(Strings.Get(-281367773) + note);
		}
		for (Exception current = inner; current != null; current = current.InnerException)
		{
			message.Append(Strings.Get(-281367792)).Append(current.GetType().Name).Append(Strings.Get(-281329765)).Append(current.Message);
			Win32Exception win32 = current as Win32Exception;
			if (win32 != null)
			{
				message.Append(Strings.Get(-281367807)).Append(win32.NativeErrorCode).Append(')');
			}
			message.Append(Strings.Get(-281367824)).Append(current.HResult.ToString(Strings.Get(-281305953))).AppendLine(Strings.Get(-281341390));
		}
		if (IsAccessDenied(inner))
		{
			message.AppendLine(Strings.Get(-281367825));
		}
		// TrimEnd with no characters removes trailing whitespace, which drops the final line
		// break.
		return message.ToString().TrimEnd(Array.Empty<char>());
	}
}
