namespace D2.Rules.Map
{
    /// <summary>
    /// Category 23 and its name are fixed here; the three integers are stored unchecked.
    /// </summary>
    public sealed record ModifyVariableEffect(int Variable, int Operation, int Operand)
        : EventEffect(23, "L_MODIFY_VARIABLE");
}
