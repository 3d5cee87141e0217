namespace KSPVE.Pure.Pipeline
{
    /// <summary>
    /// Hold is zero and therefore the default value.
    /// </summary>
    public enum GovernorAction { Hold, Lowered, Raised, AtFloor, AtCeiling }
}
