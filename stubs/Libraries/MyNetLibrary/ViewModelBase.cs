// Stand-in for MyNetLibrary, an outside library that is not served by any registry.
// Only what this project uses: the base class of its view models, which it calls nothing on.
namespace MyNetLibrary.ViewModel
{
    public abstract class ViewModelBase
    {
    }
}
