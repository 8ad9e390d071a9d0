/*
 * Declares one boolean-returning method for handling a back navigation request.
 */
namespace MvxAdapter.Navigation;

public interface IBackButtonBehavior
{
    bool OnBackRequested();
}
