/*
 * The driver framework's delegates: a line of console text, and an exception with the place where
 * it was caught. An extension raises its console text and its exceptions through them.
 */
namespace SOLNOTEC.SDK
{
	using System;

	#region delegates

	// sendString - one line of console text
	public delegate void sendString(string text);

	// sendException - an exception and where it was caught
	public delegate void sendException(string area, Exception ex);

	#endregion
}
