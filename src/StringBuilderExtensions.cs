using System;
using System.Text;

/// <summary>
/// Appends numbers and simple formats without allocating, for text that changes every frame
/// (see UITextUpdater).
/// </summary>
public static class StringBuilderExtensions
{
	/// <summary>
	/// Appends value rounded to decimalPlaces digits after the point, e.g. 59.456 with 2 gives "59.46".
	/// </summary>
	public static StringBuilder Concat(this StringBuilder sb, float value, int decimalPlaces)
	{
		if (float.IsNaN(value) || float.IsInfinity(value))
		{
			return sb.Append(value);
		}
		if (value < 0f)
		{
			sb.Append('-');
			value = -value;
		}
		long scale = 1;
		for (int i = 0; i < decimalPlaces; i++)
		{
			scale *= 10;
		}
		long scaled = (long)Math.Round(value * (double)scale);
		sb.Append(scaled / scale);
		if (decimalPlaces > 0)
		{
			sb.Append('.');
			ConcatPadded(sb, scaled % scale, decimalPlaces);
		}
		return sb;
	}

	/// <summary>
	/// Appends format with {0} replaced by arg0. A placeholder may give zero padding, e.g. {0:00}.
	/// </summary>
	public static StringBuilder ConcatFormat<A>(this StringBuilder sb, string format, A arg0)
	{
		return AppendFormatted(sb, format, 1, arg0, 0);
	}

	/// <summary>
	/// Appends format with {0} and {1} replaced by arg0 and arg1. A placeholder may give zero
	/// padding, e.g. {1:00}.
	/// </summary>
	public static StringBuilder ConcatFormat<A, B>(this StringBuilder sb, string format, A arg0, B arg1)
	{
		return AppendFormatted(sb, format, 2, arg0, arg1);
	}

	private static StringBuilder AppendFormatted<A, B>(StringBuilder sb, string format, int argCount, A arg0, B arg1)
	{
		int i = 0;
		while (i < format.Length)
		{
			char c = format[i];
			if ((c == '{' || c == '}') && i + 1 < format.Length && format[i + 1] == c)
			{
				// "{{" and "}}" stand for single braces.
				sb.Append(c);
				i += 2;
			}
			else if (c == '{')
			{
				int close = format.IndexOf('}', i);
				int colon = format.IndexOf(':', i, close - i);
				int argIndex = ParseInt(format, i + 1, (colon < 0 ? close : colon));
				int minDigits = colon < 0 ? 0 : close - colon - 1;
				if (argIndex >= argCount)
				{
					throw new FormatException("No argument " + argIndex + " for format: " + format);
				}
				if (argIndex == 0)
				{
					ConcatArg(sb, arg0, minDigits);
				}
				else
				{
					ConcatArg(sb, arg1, minDigits);
				}
				i = close + 1;
			}
			else
			{
				sb.Append(c);
				i++;
			}
		}
		return sb;
	}

	private static int ParseInt(string s, int start, int end)
	{
		int result = 0;
		for (int i = start; i < end; i++)
		{
			result = result * 10 + (s[i] - '0');
		}
		return result;
	}

	// The casts through object are removed by the JIT for value types, so nothing is boxed.
	private static void ConcatArg<T>(StringBuilder sb, T arg, int minDigits)
	{
		if (arg is int)
		{
			int value = (int)(object)arg;
			if (value < 0)
			{
				sb.Append('-');
			}
			ConcatPadded(sb, Math.Abs((long)value), minDigits);
		}
		else if (arg is string)
		{
			sb.Append((string)(object)arg);
		}
		else
		{
			sb.Append(arg);
		}
	}

	private static void ConcatPadded(StringBuilder sb, long nonNegativeValue, int minDigits)
	{
		int digits = 1;
		for (long rest = nonNegativeValue / 10; rest > 0; rest /= 10)
		{
			digits++;
		}
		if (minDigits > digits)
		{
			sb.Append('0', minDigits - digits);
		}
		sb.Append(nonNegativeValue);
	}
}
