/*
 * Bundles a method body with its BodyScan and StackEvaluator for inspection code.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
	public interface IBodyInspector
	{
		MethodBody Body { get; }
		BodyScan Scan { get; }
		StackEvaluator StackEvaluator { get; }
	}
}
