/*
 * Turns Markdown text into a full themed HTML page plus a heading list and text statistics. Parse
 * builds one Markdig document and walks its headings to collect TocItem entries, making sure each
 * heading carries an id. It then renders that same document object, so the ids in the HTML match
 * the TocItem ids. Word, character and reading-time figures come from the raw Markdown, not from
 * the rendered text.
 */
using Markdig;
using Markdig.Extensions.AutoIdentifiers;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdig.Renderers.Html;
using MarkdownReaderWin10.Models;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace MarkdownReaderWin10.Services;

public class MarkdownParserResult
{
    public string Html { get; set; } = string.Empty;
    public List<TocItem> Headings { get; set; } = new();
    public int WordCount { get; set; }
    public int CharacterCount { get; set; }
    public int ReadingTimeMinutes { get; set; }
}

public class MarkdownParserService
{
    private readonly MarkdownPipeline _pipeline;

    public MarkdownParserService()
    {
        _pipeline = new MarkdownPipelineBuilder()
            .UseAutoIdentifiers(AutoIdentifierOptions.GitHub)
            .UseAdvancedExtensions()
            .Build();
    }

    /// <summary>
    /// Only null and "" take the placeholder branch with all counts zero; whitespace-only input is
    /// parsed normally and reports a reading time of 1.
    /// </summary>
    public MarkdownParserResult Parse(string markdown, string baseDirectory = "", string theme = "system")
    {
        if (string.IsNullOrEmpty(markdown))
        {
            return new MarkdownParserResult
            {
                Html = HtmlTemplateService.BuildHtml("<p style=\"color: var(--text-muted); font-style: italic;\">Файл пуст</p>", baseDirectory, theme),
                Headings = new List<TocItem>(),
                WordCount = 0,
                CharacterCount = 0,
                ReadingTimeMinutes = 0
            };
        }

        MarkdownDocument document = Markdig.Markdown.Parse(markdown, _pipeline);
        List<TocItem> headings = new();
        // Case-insensitive set of ids already used, so a generated slug avoids every id met
        // earlier in document order.
        HashSet<string> seenSlugs = new(StringComparer.OrdinalIgnoreCase);
        int headingIndex = 0;

        foreach (HeadingBlock heading in document.Descendants<HeadingBlock>())
        {
            // Incremented before the empty-title check, so a heading with no text is numbered by
            // its 1-based position among all headings; the third heading gets 3.
            headingIndex++;
            string title = ExtractText(heading.Inline);
            if (string.IsNullOrWhiteSpace(title))
            {
                title = $"Раздел {headingIndex}";
            }

            // Ids already assigned by the auto-identifier extension are kept and recorded. Only a
            // heading without one gets a generated slug, which is written back onto the heading's
            // attributes so ToHtml emits it.
            string anchor = heading.GetAttributes().Id;
            if (string.IsNullOrEmpty(anchor))
            {
                anchor = GenerateSlug(title, seenSlugs);
                heading.GetAttributes().Id = anchor;
            }
            else
            {
                seenSlugs.Add(anchor);
            }

            headings.Add(new TocItem
            {
                Id = anchor,
                Title = title,
                Level = heading.Level,
                LineNumber = heading.Line
            });
        }

        // Must come after the loop: rendering the same document object is what carries the ids set
        // above into the HTML.
        string htmlBody = Markdig.Markdown.ToHtml(document, _pipeline);
        string fullHtml = HtmlTemplateService.BuildHtml(htmlBody, baseDirectory, theme);

        int words = CountWords(markdown);
        // Counts UTF-16 code units of the raw text, including markup and line breaks.
        int characters = markdown.Length;
        // For example, 450 words gives ceil(2.25) = 3; Math.Max below then lifts a result of 0 to
        // 1.
        int readingTime = (int)Math.Ceiling(words / 200.0); // Standard 200 words per minute

        return new MarkdownParserResult
        {
            Html = fullHtml,
            Headings = headings,
            WordCount = words,
            CharacterCount = characters,
            ReadingTimeMinutes = Math.Max(1, readingTime)
        };
    }

    /// <summary>
    /// Joins literal and code-span text and recurses into container inlines such as emphasis and
    /// links. Other inline kinds add nothing, and the result is trimmed.
    /// </summary>
    private static string ExtractText(ContainerInline? container)
    {
        if (container == null) return string.Empty;
        StringBuilder sb = new();
        foreach (Inline inline in container)
        {
            if (inline is LiteralInline literal)
            {
                // Appends only the slice of the source text that the literal covers.
                sb.Append(literal.Content.Text, literal.Content.Start, literal.Content.Length);
            }
            else if (inline is CodeInline code)
            {
                sb.Append(code.Content);
            }
            else if (inline is ContainerInline child)
            {
                sb.Append(ExtractText(child));
            }
        }
        return sb.ToString().Trim();
    }

    private static string GenerateSlug(string text, HashSet<string> seenSlugs)
    {
        string lower = text.ToLowerInvariant();
        // Each run of characters other than letters, digits, underscore and hyphen collapses to
        // one hyphen, and edge hyphens are trimmed, so "Hello, World!" becomes hello-world. A
        // title with nothing left, such as "!!!", falls back to section.
        string slug = Regex.Replace(lower, @"[^\w\d\-_]+", "-").Trim('-');
        
        if (string.IsNullOrEmpty(slug))
        {
            slug = "section";
        }

        string baseSlug = slug;
        int counter = 1;
        // Suffixes count up from 1 until unused: a second hello-world becomes hello-world-1 and a
        // third becomes hello-world-2.
        while (seenSlugs.Contains(slug))
        {
            slug = $"{baseSlug}-{counter++}";
        }

        seenSlugs.Add(slug);
        return slug;
    }

    private static int CountWords(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        int count = 0;
        bool isWord = false;
        foreach (char c in text)
        {
            // A word is a maximal run of characters that are neither whitespace nor punctuation,
            // so "don't" counts as two words, don and t.
            if (char.IsWhiteSpace(c) || char.IsPunctuation(c))
            {
                isWord = false;
            }
            else if (!isWord)
            {
                isWord = true;
                count++;
            }
        }
        return count;
    }
}
