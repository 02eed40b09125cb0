/*
 * Read-only flags: IsJALNOVEX, model support and readiness.
 */
namespace Library.Interface
{
    public interface IModelCheck
    {
        bool IsJALNOVEX { get; }
        bool IsModelSupport { get; }
        bool IsReady { get; }
    }
}
