/*
 * Puts what a watched window shows through Translator. Install hands Translator the Spanish
 * dictionary shipped inside the app and hooks every element as it loads: a TextBlock's text (or,
 * when it is made of runs, its runs together through Translator.Pair), a control's content, a
 * header and a tooltip, when they are strings. Each keeps the English it was given, so a bound
 * value that changes is translated again, and on Translator.Changed everything loaded is redrawn
 * from its English. SetCurrentValue leaves the bindings in place.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using Drarimex.Core.Localization;

namespace Drarimex.App.Platform;

/// <summary>Switches the screen between English and Spanish as it is, without a restart.</summary>
public static class ScreenTranslator
{
    private static readonly HashSet<Window> Watched = new();
    /// <summary>Each element loaded in a watched window, with the (object, property) pairs hooked for it.</summary>
    private static readonly Dictionary<FrameworkElement, List<(DependencyObject Target, DependencyProperty Property)>> Live = new();
    /// <summary>Per object and property: the English it was given, and what was put on screen for it.</summary>
    private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, (string English, string Shown)>> Texts = new();
    private static readonly Dictionary<DependencyProperty, EventHandler> Handlers = new();
    // True while this class writes a value, so its own write is not taken for new English.
    private static bool _writing;

    /// <summary>Hands Translator the dictionary and starts following what loads. Call once, before the language is set.</summary>
    public static void Install()
    {
        Translator.UseDictionary(() =>
        {
            using var stream = typeof(ScreenTranslator).Assembly.GetManifestResourceStream("Drarimex.App.Localization.es.json")!;
            return new StreamReader(stream).ReadToEnd();
        });
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) => Hook((FrameworkElement)s)));
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.UnloadedEvent, new RoutedEventHandler((s, _) => Unhook((FrameworkElement)s)));
        Translator.Changed += () =>
        {
            foreach (var (element, hooks) in Live.ToList()) Redraw(element, hooks);
        };
    }

    /// <summary>Translates this window's text from now on, as it loads and as it changes.</summary>
    public static void Watch(Window window)
    {
        Watched.Add(window);
        window.Closed += (_, _) => Watched.Remove(window);
    }

    private static void Hook(FrameworkElement e)
    {
        if (Watched.Count == 0 || Live.ContainsKey(e) || Window.GetWindow(e) is not { } w || !Watched.Contains(w)) return;
        var hooks = new List<(DependencyObject, DependencyProperty)>();
        if (e is TextBlock tb && RunMode(tb)) hooks.AddRange(Runs(tb.Inlines).Select(r => ((DependencyObject)r, Run.TextProperty)));
        else if (e is TextBlock) hooks.Add((e, TextBlock.TextProperty));
        if (e is ContentControl) HookIfText(e, ContentControl.ContentProperty, hooks);
        if (e is HeaderedContentControl) HookIfText(e, HeaderedContentControl.HeaderProperty, hooks);
        if (e is HeaderedItemsControl) HookIfText(e, HeaderedItemsControl.HeaderProperty, hooks);
        HookIfText(e, FrameworkElement.ToolTipProperty, hooks);
        if (hooks.Count == 0) return;

        Live[e] = hooks;
        foreach (var (target, property) in hooks)
            DependencyPropertyDescriptor.FromProperty(property, target.GetType())?.AddValueChanged(target, Handler(property));
        Redraw(e, hooks);
    }

    /// <summary>A property that holds text now, or is bound and may later.</summary>
    private static void HookIfText(FrameworkElement e, DependencyProperty property, List<(DependencyObject, DependencyProperty)> hooks)
    {
        if (e.GetValue(property) is string || BindingOperations.IsDataBound(e, property)) hooks.Add((e, property));
    }

    private static void Unhook(FrameworkElement e)
    {
        if (!Live.Remove(e, out var hooks)) return;
        foreach (var (target, property) in hooks)
            DependencyPropertyDescriptor.FromProperty(property, target.GetType())?.RemoveValueChanged(target, Handler(property));
    }

    /// <summary>One handler per property, so it can be removed again; a run redraws its whole TextBlock.</summary>
    private static EventHandler Handler(DependencyProperty property)
    {
        if (Handlers.TryGetValue(property, out var handler)) return handler;
        return Handlers[property] = (s, _) =>
        {
            if (_writing || s is not DependencyObject d) return;
            if (d is Run run && Owner(run) is { } tb) ShowRuns(tb);
            else Show(d, property);
        };
    }

    private static void Redraw(FrameworkElement e, List<(DependencyObject Target, DependencyProperty Property)> hooks)
    {
        foreach (var (target, property) in hooks)
            if (target == e) Show(e, property);
        if (e is TextBlock tb && hooks.Any(h => h.Target is Run)) ShowRuns(tb);
    }

    private static void Show(DependencyObject d, DependencyProperty property)
    {
        if (d.GetValue(property) is not string) return;
        var english = English(d, property);
        Put(d, property, english, Translator.T(english));
    }

    /// <summary>The runs of one TextBlock, translated together when the dictionary has them as a run.</summary>
    private static void ShowRuns(TextBlock tb)
    {
        // Runs of white space only stay as they are and are not part of the run looked up.
        var runs = Runs(tb.Inlines).Where(r => !string.IsNullOrWhiteSpace(r.Text)).ToList();
        var english = runs.Select(r => English(r, Run.TextProperty)).ToList();
        var shown = Translator.Pair(english) ?? english.Select(Translator.T).ToArray();
        for (var i = 0; i < runs.Count; i++) Put(runs[i], Run.TextProperty, english[i], shown[i]);
    }

    /// <summary>What is on screen, unless it is what this class put there: then the English kept for it.</summary>
    private static string English(DependencyObject d, DependencyProperty property)
    {
        var now = d.GetValue(property) as string ?? "";
        return Texts.TryGetValue(d, out var texts) && texts.TryGetValue(property, out var t) && t.Shown == now ? t.English : now;
    }

    private static void Put(DependencyObject d, DependencyProperty property, string english, string shown)
    {
        Texts.GetOrCreateValue(d)[property] = (english, shown);
        if (Equals(d.GetValue(property), shown)) return;
        _writing = true;
        try { d.SetCurrentValue(property, shown); }
        finally { _writing = false; }
    }

    /// <summary>
    /// A TextBlock made of runs rather than one text: several inlines, or one run that is bound.
    /// A TextBlock whose Text is bound or set is translated as one text.
    /// </summary>
    private static bool RunMode(TextBlock tb)
        => !BindingOperations.IsDataBound(tb, TextBlock.TextProperty)
           && (tb.Inlines.Count > 1 || tb.Inlines.FirstInline is Run r && BindingOperations.IsDataBound(r, Run.TextProperty));

    private static IEnumerable<Run> Runs(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            if (inline is Run run) yield return run;
            else if (inline is Span span)
                foreach (var inner in Runs(span.Inlines)) yield return inner;
        }
    }

    private static TextBlock? Owner(Run run)
    {
        DependencyObject? p = run;
        while (p is not null and not TextBlock) p = LogicalTreeHelper.GetParent(p);
        return p as TextBlock;
    }
}
