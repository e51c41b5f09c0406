// Stand-in for the host application's COM locator type, which can't be had here. The host
// creates the locator through COM, which Mono lacks, so the branch that uses it only compiles.
namespace QBCoLocator
{
    public interface Locator
    {
        object Create(string className);
    }
}
