/*
 * Modification action that marks one field public when applied. The method passed to Apply is
 * ignored, and its statistics record is a MakePublicAppliedAction.
 */
using Mono.Cecil;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
	class MakePublic : IModificationAction
	{
		readonly FieldDefinition _field;

		MakePublic(FieldDefinition field) { _field = field; }

		public string Name { get { return "Make Public"; } }

		public BaseAppliedAction CaptureAction()
		{
			return new MakePublicAppliedAction(this, _field);
		}

		public void Apply(MethodDefinition method)
		{
			_field.IsPublic = true;
		}

		public static IModificationAction Create(FieldDefinition field)
		{
			return new MakePublic(field);
		}
	}
}
