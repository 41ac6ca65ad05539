/*
 * Message-only exception; its constructor just forwards the message to Exception.
 */
using System;

using Mono.Cecil;

namespace AlreTro.StrippingControls
{
	public class InvalidStrippingControlAttributeException : Exception
	{
		public InvalidStrippingControlAttributeException(string message) : base(message) { }
	}
}
