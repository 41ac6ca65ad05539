/*
 * Action that replaces a method's whole instruction list with a ReplacementInstruction sequence.
 * CaptureAction reads the current instructions and exception handlers of the stored body, while
 * Apply works on the body of the method it receives.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
	class ReplaceBody : IModificationAction
	{
		readonly MethodBody _body;
		readonly ReplacementInstruction[] _replacementInstructions;

		ReplaceBody(MethodBody body, ReplacementInstruction[] replacementInstructions)
		{
			_body = body;
			_replacementInstructions = replacementInstructions;
		}

		public string Name {
			get { return "Replace Body"; }
		}

		public BaseAppliedAction CaptureAction()
		{
			// Each exception handler of the stored body is recorded as removed, along with every
			// current instruction and every replacement as an addition.
			return new AppliedAction(this,
				_body.Instructions.ToStats().ToArray(),
				_replacementInstructions.ToStats()
					.ToArray(),
				_body.ExceptionHandlers.ToStats()
					.ToArray()
			);
		}

		public void Apply(MethodDefinition method)
		{
			// Uses the argument's body, not the stored _body, so the capture matches the change
			// only when both refer to the same body.
			method.Body.GetSmartILProcessor().ReplaceBody(_replacementInstructions);
		}

		public static IModificationAction Create(MethodBody body, ReplacementInstruction[] replacementInstructions)
		{
			return new ReplaceBody(body, replacementInstructions);
		}
	}
}
