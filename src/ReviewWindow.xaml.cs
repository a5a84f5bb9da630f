/*
 * Modal window that shows what the user said, what it means and the text to be inserted, then
 * records one decision. All three buttons and the Escape key go through Finish, which stores the
 * decision and closes the dialog. The caller reads Decision after ShowDialog returns.
 */
using System.Windows;
using System.Windows.Input;
using CalbeRen.Core.Abstractions;
using CalbeRen.Core.Text;

namespace CalbeRen.App;

public partial class ReviewWindow : Window
{
    private readonly bool _escInserts;

    /// <summary>
    /// Stays Discard if the window is closed any other way, such as with the title-bar close
    /// button.
    /// </summary>
    public ReviewDecision Decision { get; private set; } = ReviewDecision.Discard;

    public ReviewWindow(ReviewContext context)
    {
        InitializeComponent();
        YouSaidLabel.Text = $"You said ({context.YouSaidLanguage})";
        YouSaidText.Text = context.YouSaid;
        MeansLabel.Text = "Means";
        // A null or empty meaning shows a dash instead of a blank box.
        MeansText.Text = string.IsNullOrEmpty(context.Means) ? "—" : context.Means;
        WillInsertLabel.Text = $"Will insert ({context.InsertLanguage})";
        WillInsertText.Text = context.WillInsert;
        ReadIn(YouSaidText, context.YouSaid, context.YouSaidLanguage);
        // The meaning uses the spoken language's direction, not the insert language's.
        ReadIn(MeansText, context.Means, context.YouSaidLanguage);
        ReadIn(WillInsertText, context.WillInsert, context.InsertLanguage);
        _escInserts = context.EscInserts;
    }

    private static void ReadIn(FrameworkElement block, string text, string languageCode) =>
        block.FlowDirection = TextDirection.IsRightToLeft(text, TextDirection.PrefersRightToLeft(languageCode))
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;

    private void OnInsert(object sender, RoutedEventArgs e) => Finish(ReviewDecision.Insert);

    private void OnDiscard(object sender, RoutedEventArgs e) => Finish(ReviewDecision.Discard);

    private void OnReRecord(object sender, RoutedEventArgs e) => Finish(ReviewDecision.ReRecord);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // The context decides whether Escape accepts or discards.
            Finish(_escInserts ? ReviewDecision.Insert : ReviewDecision.Discard);
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    private void Finish(ReviewDecision decision)
    {
        Decision = decision;
        DialogResult = true;
        Close();
    }
}
