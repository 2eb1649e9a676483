namespace D2.Rules.Map
{
    /// <summary>
    /// Category 23 and its name are fixed here; the three integers are stored unchecked.
    /// </summary>
    public sealed record ModifyVariableEffect(int Variable, int Operation, int Operand)
        : EventEffect(23, "L_MODIFY_VARIABLE")
    {
        /// <summary>Operation codes (the event's LOOKUP), in the order set, add, subtract, multiply, divide.</summary>
        public const int OpSet = 0, OpAdd = 1, OpSub = 2, OpMul = 3, OpDiv = 4;
    }
}
