// Stand-in for Xamarin.Android's Mono.Android (Android.Text, Android.Text.Style, Android.Text.Method): only the members WelriRia calls.
// Spans are kept with their ranges; the text is what the screen shows.
using System;
using System.Collections.Generic;
using System.Text;

namespace Android.Text;

[Flags]
public enum InputTypes { Null = 0, ClassText = 1, ClassNumber = 2, TextVariationEmailAddress = 0x20, TextVariationPassword = 0x80 }

public enum SpanTypes { ExclusiveExclusive = 33 }

public class TextChangedEventArgs : EventArgs
{
    public TextChangedEventArgs(Java.Lang.ICharSequence text, int start, int beforeCount, int afterCount)
    {
        Text = text; Start = start; BeforeCount = beforeCount; AfterCount = afterCount;
    }
    public Java.Lang.ICharSequence Text { get; }
    public int Start { get; }
    public int BeforeCount { get; }
    public int AfterCount { get; }
}

public class TextPaint : Android.Graphics.Paint
{
    internal TextPaint(float textSize) : base(textSize) { }
}

public class SpannableString : Java.Lang.Object, Java.Lang.ICharSequence
{
    readonly string _text;
    internal readonly List<(Java.Lang.Object what, int start, int end)> Spans = new List<(Java.Lang.Object, int, int)>();

    public SpannableString(string source) { _text = source ?? ""; }

    public int Length() => _text.Length;

    public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
    {
        if (start < 0 || end > _text.Length || start > end)
            throw new Java.Lang.RuntimeException("IndexOutOfBoundsException: setSpan (" + start + " ... " + end + ") ends beyond length " + _text.Length);
        Spans.Add((what, start, end));
    }

    public override string ToString() => _text;
}

public class SpannableStringBuilder : Java.Lang.Object, Java.Lang.ICharSequence
{
    readonly StringBuilder _text = new StringBuilder();

    public SpannableStringBuilder Append(Java.Lang.ICharSequence text)
    {
        // Only the appended characters are kept, and their spans are dropped; Android copies the
        // spans of appended Spanned text.
        _text.Append(text?.ToString());
        return this;
    }

    public int Length() => _text.Length;
    public override string ToString() => _text.ToString();
}
