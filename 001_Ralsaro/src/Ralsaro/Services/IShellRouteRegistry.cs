/*
 * Try-pattern lookup from a page type to its view model type.
 */
namespace Ralsaro.Services;

using System;

public interface IShellRouteRegistry
{
    bool TryGetViewModelType(Type pageType, out Type viewModelType);
}
