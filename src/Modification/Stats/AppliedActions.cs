using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stats
{
	/// <summary>
	/// What an action did, recorded before it is applied.
	/// </summary>
	abstract class BaseAppliedAction
	{
		public readonly IModificationAction Action;

		protected BaseAppliedAction(IModificationAction action)
		{
			Action = action;
		}
	}

	/// <summary>
	/// A null for adds or handler removals stands for none and is kept as an empty array.
	/// </summary>
	class AppliedAction : BaseAppliedAction
	{
		public readonly StatsInstruction[] Removals;
		public readonly StatsInstruction[] Adds;
		public readonly StatsExceptionHandler[] ExceptionHandlerRemovals;

		public AppliedAction(IModificationAction action, StatsInstruction[] removals, StatsInstruction[] adds = null, StatsExceptionHandler[] exceptionHandlerRemovals = null)
			: base(action)
		{
			Removals = removals;
			Adds = adds ?? new StatsInstruction[0];
			ExceptionHandlerRemovals = exceptionHandlerRemovals ?? new StatsExceptionHandler[0];
		}
	}

	class MakePublicAppliedAction : BaseAppliedAction
	{
		public readonly string Field;

		public MakePublicAppliedAction(IModificationAction action, FieldDefinition field) : base(action)
		{
			Field = field.FullName;
		}
	}

	/// <summary>
	/// The variable is recorded by its name at capture time, which holds its index then (e.g.
	/// "V_1 System.Int32"), since removing it renumbers the rest.
	/// </summary>
	class RemoveLocalAppliedAction : BaseAppliedAction
	{
		public readonly string Variable;

		public RemoveLocalAppliedAction(IModificationAction action, VariableDefinition variable) : base(action)
		{
			Variable = variable + " " + variable.VariableType.FullName;
		}
	}
}
