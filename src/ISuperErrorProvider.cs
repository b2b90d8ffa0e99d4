namespace C1.Win.SuperTooltip
{
    /// <summary>
    /// Marks a component that shows errors next to controls.
    /// </summary>
    public interface ISuperErrorProvider
    {
    }
}
