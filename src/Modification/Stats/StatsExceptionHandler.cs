using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stats
{
	/// <summary>
	/// A handler as text at the time it is made: its kind, its catch type when it has one, and
	/// the offset of its try start.
	/// </summary>
	public class StatsExceptionHandler
	{
		public readonly string Text;

		public StatsExceptionHandler(ExceptionHandler handler)
		{
			Text = handler.HandlerType +
				(handler.CatchType != null ? " " + handler.CatchType.FullName : "") +
				" IL_" + handler.TryStart.Offset.ToString("x4");
		}
	}
}
