namespace AlreTro.Modification.Stack
{
    /// <summary>
    /// The stack as a branch finds it: the loads of its operands and whether it has a second one.
    /// </summary>
    public class BranchStackItem
    {
        public readonly BranchStackInspections Inspections;
        public readonly BranchStackDetails Details;

        public BranchStackItem(BranchStackInspections inspections, BranchStackDetails details)
        {
            Inspections = inspections;
            Details = details;
        }
    }

    public class BranchStackInspections
    {
        public readonly StackItem Ld1ForCompare;
        public readonly StackItem Ld2ForCompare;

        public BranchStackInspections(StackItem ld1ForCompare, StackItem ld2ForCompare)
        {
            Ld1ForCompare = ld1ForCompare;
            Ld2ForCompare = ld2ForCompare;
        }
    }

    public class BranchStackDetails
    {
        public readonly bool HasLd2;

        public BranchStackDetails(bool hasLd2)
        {
            HasLd2 = hasLd2;
        }
    }
}
