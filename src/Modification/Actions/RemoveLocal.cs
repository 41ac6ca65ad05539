/*
 * Action that removes one local variable from a method body through the smart IL processor. Its
 * statistics record is a RemoveLocalAppliedAction built from that variable.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
	class RemoveLocal : IModificationAction
	{
		readonly VariableDefinition _variable;

		public string Name { get { return "Remove Local"; } }
		RemoveLocal(VariableDefinition variable) { _variable = variable; }

		public BaseAppliedAction CaptureAction()
		{
			return new RemoveLocalAppliedAction(this, _variable);
		}

		public void Apply(MethodDefinition method)
		{
			// Only the given method's body is used here; the variable itself was fixed at
			// creation.
			method.Body.GetSmartILProcessor().RemoveLocal(_variable);
		}

		public static IModificationAction Create(VariableDefinition variable)
		{
			return new RemoveLocal(variable);
		}
	}
}
