/*
 * Contract for every edit action: a name, Apply, and a statistics capture.
 */
using Mono.Cecil;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification
{
	interface IModificationAction
	{
		string Name { get; }
		void Apply(MethodDefinition method);
		BaseAppliedAction CaptureAction();
	}
}
