namespace Infrastructure.Abstructions
{
    /// <summary>
    /// Marks a class that AddTransientDependencies registers as transient, as itself and as each
    /// of its other interfaces.
    /// </summary>
    public interface ITransientDependency
    {
    }
}
