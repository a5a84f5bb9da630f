/*
 * Shows the review window modally on the application's UI thread and returns its decision as a
 * task.
 */
using System.Threading.Tasks;
using System.Windows;
using CalbeRen.Core.Abstractions;

namespace CalbeRen.App;

/// <summary>Shows the review dialog and returns the user's decision.</summary>
public sealed class ReviewPanel : IReviewPanel
{
    public Task<ReviewDecision> PresentAsync(ReviewContext context) =>
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var window = new ReviewWindow(context);
            // Blocks until the window closes.
            window.ShowDialog();
            return window.Decision;
        }).Task;
}
