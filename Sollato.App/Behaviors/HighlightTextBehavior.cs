/*
 * Renders the string attached to a TextBlock as inline runs, giving each bracketed segment a
 * highlight background. Assigning the attached MarkedUpText value fires the change callback, which
 * rebuilds the TextBlock's Inlines from scratch on every change. The brush comes from the
 * SearchHighlightBrush application resource, or a fixed yellow when that resource is absent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Sollato.App.Behaviors;

public static class HighlightTextBehavior
{
    public static readonly DependencyProperty MarkedUpTextProperty =
        DependencyProperty.RegisterAttached(
            "MarkedUpText",
            typeof(string),
            typeof(HighlightTextBehavior),
            new PropertyMetadata(null, OnMarkedUpTextChanged));

    public static void SetMarkedUpText(TextBlock element, string? value) =>
        element.SetValue(MarkedUpTextProperty, value);

    public static string? GetMarkedUpText(TextBlock element) =>
        (string?)element.GetValue(MarkedUpTextProperty);

    private static void OnMarkedUpTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock textBlock)
        {
            return;
        }

        // Inlines are cleared before the null or empty check, so setting null or "" empties the
        // block instead of keeping the previous runs.
        textBlock.Inlines.Clear();

        var text = e.NewValue as string;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // [xxxx] 形式のハイライト記法をパースして、黄色背景のハイライトに変換する
        var highlightBrush = Application.Current.TryFindResource("SearchHighlightBrush") as Brush
            ?? new SolidColorBrush(Color.FromRgb(254, 240, 138)); // フォールバック(#FEF08A)

        var i = 0;
        // For "a[b]c" this loop adds "a", then a highlighted "b", moves i past "]", then adds "c".
        // An unmatched "[" adds the rest, bracket included, as plain text. Brackets do not nest:
        // in "[a[b]" the highlighted text is "a[b".
        while (i < text.Length)
        {
            var start = text.IndexOf('[', i);
            if (start < 0)
            {
                textBlock.Inlines.Add(new Run(text[i..]));
                break;
            }

            if (start > i)
            {
                textBlock.Inlines.Add(new Run(text[i..start]));
            }

            var end = text.IndexOf(']', start + 1);
            if (end < 0)
            {
                textBlock.Inlines.Add(new Run(text[start..]));
                break;
            }

            textBlock.Inlines.Add(new Run(text[(start + 1)..end])
            {
                Background = highlightBrush,
            });
            i = end + 1;
        }
    }
}
