using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
	public class BodyInspector : IBodyInspector
	{
		public BodyInspector(MethodBody body)
		{
			Body = body;
			Scan = new BodyScan(body);
			StackEvaluator = new StackEvaluator(body);
		}

		public MethodBody Body { get; }
		public BodyScan Scan { get; }
		public StackEvaluator StackEvaluator { get; }
	}

	public class BodyScan
	{
		readonly MethodBody _body;

		public BodyScan(MethodBody body)
		{
			_body = body;
		}

		/// <summary>
		/// The body's handlers grouped by try range, in the order of their first handler, read
		/// anew on each call. A block's entire range runs from the first to the last instruction
		/// of its try and handlers.
		/// </summary>
		public ReadOnlyCollection<TryBlock> TryBlocks
		{
			get
			{
				return _body.ExceptionHandlers
					.GroupBy(h => new { h.TryStart, h.TryEnd })
					.Select(g => CreateTryBlock(g.Select(h => new BetterExceptionHandler(h)).ToArray()))
					.ToArray()
					.AsReadOnly();
			}
		}

		TryBlock CreateTryBlock(BetterExceptionHandler[] handlers)
		{
			var ranges = handlers.Select(h => h.Range).Append(handlers[0].TryRange).ToArray();
			var start = ranges.Select(r => r.Start).OrderBy(_body.Instructions.IndexOf).First();
			var end = ranges.Select(r => r.End).OrderBy(_body.Instructions.IndexOf).Last();
			return new TryBlock(handlers.AsReadOnly(), new InstructionRange(start, end));
		}
	}
}
