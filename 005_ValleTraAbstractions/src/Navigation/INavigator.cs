namespace ValleTra.Abstractions.Navigation
{
    /// <summary>
    /// The back history is a stack of previously current objects. NavigateTo pushes
    /// CurrentNavigatableObject unless skipBackStackPush is true, and NavigateUp goes back one step
    /// when CanNavigateUp allows it. PopUpTo removes entries down to a matching template, keeping
    /// the match when exclusive is true. Views marked with BackStackIgnoreAttribute are governed by
    /// AllowBackStackIgnoreAttributes.
    /// </summary>
    public interface INavigator
    {
        /// <summary>
        /// Navigates to a View with a specific route
        /// </summary>
        /// <param name="route">The route to use</param>
        /// <exception cref="Exception"></exception>
        void NavigateTo(string route);

        /// <summary>
        /// Indicates whether the navigation stack can go back 1 step
        /// </summary>
        bool CanNavigateUp { get; }

        /// <summary>
        /// The current View
        /// </summary>
        object CurrentNavigatableObject { get; }

        /// <summary>
        /// Sets if the pages that are annotated with [BackStackIgnore] should still be added when navigating back
        /// </summary>
        bool AllowBackStackIgnoreAttributes { get; set; }

        /// <summary>
        /// Navigates up 1 step
        /// </summary>
        void NavigateUp();

        /// <summary>
        /// Removes the last item from the backstack and returns it
        /// </summary>
        /// <returns>The item or <see langword="null"/></returns>
        /// <exception cref="ArgumentNullException"></exception>
        object? PopBackStack();

        /// <summary>
        /// Clears the whole backstack 
        /// </summary>
        void ClearBackStack();

        /// <summary>
        /// Pops one or more elements from the backstack
        /// </summary>
        /// <param name="template">A string specifying a match name for the backstack entry you wish to return to</param>
        /// <param name="exclusive">If <see langword="true"/>, the matched template is not popped, otherwise it is</param>
        /// <param name="navigateToPopped">If <see langword="true"/>, we also navigate (GoBack) to popped backstack entry</param>
        /// <exception cref="ArgumentNullException"></exception>
        bool PopUpTo(string template, bool exclusive = false, bool navigateToPopped = true);

        /// <summary>
        /// Navigates to a View with a specific route
        /// </summary>
        /// <param name="route">The route to use</param>
        /// <param name="skipBackStackPush">If navigation should not add the CurrentNavigatableObject to the backstack stack</param>
        /// <exception cref="Exception"></exception>
        void NavigateTo(string route, bool skipBackStackPush);
    }
}
