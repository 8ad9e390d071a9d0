/*
 * Declares one boolean-returning method for handling an app close request.
 */
namespace MvxAdapter.Common;

public interface IAppCloseBehavior
{
    bool AppCloseRequested();
}
