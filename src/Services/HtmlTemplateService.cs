/*
 * Wraps rendered Markdown HTML in a self-contained page. CSS custom properties hold light and dark
 * palettes, chosen by the data-theme attribute. An inline script talks to the WebView2 host
 * through window.chrome.webview.postMessage. Clicks on http, https or mailto links are cancelled
 * and posted as openUrl, or opened with window.open when no host exists, while #fragment links are
 * decoded and passed to scrollToHeading. Scrolling is debounced by 30 ms; the last heading with an
 * id whose top is within 90 px below the scroll position is posted as headingVisible, only when it
 * changes, and within 30 px of the page bottom the last heading wins.
 */
using System;

namespace MarkdownReaderWin10.Services;

/// <summary>
/// Holds no state: every call builds a new string only from its arguments.
/// </summary>
public static class HtmlTemplateService
{
    /// <summary>
    /// htmlBody is placed inside the article element exactly as given, so it must already be
    /// rendered HTML. theme is written verbatim into the data-theme attribute of the html element.
    /// "system" follows the OS colour preference through the prefers-color-scheme media query, and
    /// "dark" or "light" force a palette. Any other value matches no override, so the default light
    /// variables declared on :root apply. An empty baseDirectory omits the base element, leaving
    /// relative links and images to resolve against the document's own URL.
    /// </summary>
    public static string BuildHtml(string htmlBody, string baseDirectory = "", string theme = "system")
    {
        string baseTag = string.IsNullOrEmpty(baseDirectory) ? "" : $"<base href=\"file:///{baseDirectory.Replace("%", "%25").Replace("#", "%23").Replace('\\', '/')}/\" />";

        // Doubled braces and quotes in this verbatim interpolated string are literal CSS and
        // JavaScript characters; only baseTag, theme and htmlBody are substituted, and ${{...}}
        // yields a JavaScript template placeholder. The script sits at the end of body, so the
        // article already exists when it wraps each pre holding a code element in a container. The
        // container's label comes from the first language- class: language-csharp shows CSHARP,
        // and no such class shows CODE. copyCode posts copyToClipboard and also tries
        // navigator.clipboard. scrollToHeading removes the pulse class and reads offsetWidth to
        // force a reflow, so re-adding the class restarts the animation even for the same heading.
        return $@"<!DOCTYPE html>
<html lang=""ru"" data-theme=""{theme}"">
<head>
    <meta charset=""utf-8"" />
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"" />
    {baseTag}
    <title>Markdown Document</title>
    <style>
        :root {{
            --win10-accent: #0078D7;
            --win10-accent-hover: #1984D8;
            --win10-accent-light: rgba(0, 120, 215, 0.12);
            --bg-primary: #FFFFFF;
            --bg-secondary: #F3F3F3;
            --bg-tertiary: #E6E6E6;
            --text-primary: #1A1A1A;
            --text-secondary: #5A5A5A;
            --text-muted: #767676;
            --border-color: #E0E0E0;
            --border-strong: #CCCCCC;
            --code-bg: #F4F5F7;
            --code-border: #E1E4E8;
            --table-header: #F0F2F5;
            --table-row-alt: #F9FAFB;
            --blockquote-bg: #F8F9FA;
            --hr-color: #E5E5E5;
            --highlight-color: #FFF2A8;
            --note-border: #0078D7;
            --note-bg: rgba(0, 120, 215, 0.07);
            --tip-border: #107C41;
            --tip-bg: rgba(16, 124, 65, 0.07);
            --warning-border: #D83B01;
            --warning-bg: rgba(216, 59, 1, 0.07);
            --caution-border: #A80000;
            --caution-bg: rgba(168, 0, 0, 0.08);
            --scroll-thumb: #C1C1C1;
            --scroll-thumb-hover: #7A7A7A;
        }}

        @media (prefers-color-scheme: dark) {{
            :root[data-theme=""system""] {{
                --bg-primary: #1F1F1F;
                --bg-secondary: #252525;
                --bg-tertiary: #2D2D2D;
                --text-primary: #F3F3F3;
                --text-secondary: #B0B0B0;
                --text-muted: #888888;
                --border-color: #383838;
                --border-strong: #4A4A4A;
                --code-bg: #181818;
                --code-border: #333333;
                --table-header: #282828;
                --table-row-alt: #222222;
                --blockquote-bg: #262626;
                --hr-color: #333333;
                --highlight-color: #5C4A00;
                --note-border: #4CC2FF;
                --note-bg: rgba(76, 194, 255, 0.1);
                --tip-border: #57AB5A;
                --tip-bg: rgba(87, 171, 90, 0.1);
                --warning-border: #FF8C00;
                --warning-bg: rgba(255, 140, 0, 0.1);
                --caution-border: #F85149;
                --caution-bg: rgba(248, 81, 73, 0.12);
                --scroll-thumb: #4F4F4F;
                --scroll-thumb-hover: #7A7A7A;
            }}
        }}

        :root[data-theme=""dark""] {{
            --bg-primary: #1F1F1F;
            --bg-secondary: #252525;
            --bg-tertiary: #2D2D2D;
            --text-primary: #F3F3F3;
            --text-secondary: #B0B0B0;
            --text-muted: #888888;
            --border-color: #383838;
            --border-strong: #4A4A4A;
            --code-bg: #181818;
            --code-border: #333333;
            --table-header: #282828;
            --table-row-alt: #222222;
            --blockquote-bg: #262626;
            --hr-color: #333333;
            --highlight-color: #5C4A00;
            --note-border: #4CC2FF;
            --note-bg: rgba(76, 194, 255, 0.1);
            --tip-border: #57AB5A;
            --tip-bg: rgba(87, 171, 90, 0.1);
            --warning-border: #FF8C00;
            --warning-bg: rgba(255, 140, 0, 0.1);
            --caution-border: #F85149;
            --caution-bg: rgba(248, 81, 73, 0.12);
            --scroll-thumb: #4F4F4F;
            --scroll-thumb-hover: #7A7A7A;
        }}

        :root[data-theme=""light""] {{
            --bg-primary: #FFFFFF;
            --bg-secondary: #F3F3F3;
            --bg-tertiary: #E6E6E6;
            --text-primary: #1A1A1A;
            --text-secondary: #5A5A5A;
            --text-muted: #767676;
            --border-color: #E0E0E0;
            --border-strong: #CCCCCC;
            --code-bg: #F4F5F7;
            --code-border: #E1E4E8;
            --table-header: #F0F2F5;
            --table-row-alt: #F9FAFB;
            --blockquote-bg: #F8F9FA;
            --hr-color: #E5E5E5;
            --highlight-color: #FFF2A8;
            --note-border: #0078D7;
            --note-bg: rgba(0, 120, 215, 0.07);
            --tip-border: #107C41;
            --tip-bg: rgba(16, 124, 65, 0.07);
            --warning-border: #D83B01;
            --warning-bg: rgba(216, 59, 1, 0.07);
            --caution-border: #A80000;
            --caution-bg: rgba(168, 0, 0, 0.08);
            --scroll-thumb: #C1C1C1;
            --scroll-thumb-hover: #7A7A7A;
        }}

        * {{
            box-sizing: border-box;
            margin: 0;
            padding: 0;
        }}

        body {{
            font-family: ""Segoe UI"", -apple-system, BlinkMacSystemFont, Roboto, ""Helvetica Neue"", sans-serif;
            font-size: 15px;
            line-height: 1.68;
            color: var(--text-primary);
            background-color: var(--bg-primary);
            padding: 28px 42px 70px 42px;
            max-width: 960px;
            margin: 0 auto;
            word-wrap: break-word;
            transition: background-color 0.15s ease, color 0.15s ease;
        }}

        /* Scrollbar styling (Windows 10 flat style) */
        ::-webkit-scrollbar {{
            width: 10px;
            height: 10px;
        }}
        ::-webkit-scrollbar-track {{
            background: transparent;
        }}
        ::-webkit-scrollbar-thumb {{
            background: var(--scroll-thumb);
            border-radius: 0;
        }}
        ::-webkit-scrollbar-thumb:hover {{
            background: var(--scroll-thumb-hover);
        }}

        /* Headings */
        h1, h2, h3, h4, h5, h6 {{
            color: var(--text-primary);
            font-weight: 600;
            margin-top: 1.4em;
            margin-bottom: 0.6em;
            line-height: 1.3;
            scroll-margin-top: 18px;
            position: relative;
        }}

        h1 {{
            font-size: 2.1em;
            font-weight: 700;
            border-bottom: 1px solid var(--border-color);
            padding-bottom: 0.35em;
            margin-top: 0.6em;
        }}

        h2 {{
            font-size: 1.6em;
            border-bottom: 1px solid var(--border-color);
            padding-bottom: 0.25em;
        }}

        h3 {{ font-size: 1.3em; }}
        h4 {{ font-size: 1.1em; }}
        h5 {{ font-size: 0.95em; }}
        h6 {{ font-size: 0.85em; color: var(--text-secondary); }}

        .heading-anchor {{
            position: absolute;
            left: -20px;
            top: 0;
            opacity: 0;
            text-decoration: none;
            color: var(--win10-accent);
            font-weight: normal;
            transition: opacity 0.2s;
        }}

        h1:hover .heading-anchor,
        h2:hover .heading-anchor,
        h3:hover .heading-anchor,
        h4:hover .heading-anchor {{
            opacity: 1;
        }}

        /* Active heading pulse effect */
        .heading-target-pulse {{
            animation: targetPulse 1.8s ease-out;
        }}

        @keyframes targetPulse {{
            0% {{
                background-color: var(--win10-accent-light);
                box-shadow: -6px 0 0 0 var(--win10-accent);
                padding-left: 6px;
            }}
            100% {{
                background-color: transparent;
                box-shadow: none;
                padding-left: 0;
            }}
        }}

        /* Paragraphs and Text Elements */
        p {{
            margin-bottom: 1.1em;
        }}

        a {{
            color: var(--win10-accent);
            text-decoration: none;
            border-bottom: 1px solid transparent;
            transition: border-color 0.15s, color 0.15s;
        }}
        a:hover {{
            color: var(--win10-accent-hover);
            border-bottom-color: var(--win10-accent-hover);
        }}

        strong, b {{
            font-weight: 600;
        }}

        em, i {{
            font-style: italic;
        }}

        del, s {{
            text-decoration: line-through;
            color: var(--text-muted);
        }}

        hr {{
            height: 1px;
            background-color: var(--hr-color);
            border: none;
            margin: 28px 0;
        }}

        /* Lists */
        ul, ol {{
            margin-bottom: 1.2em;
            padding-left: 28px;
        }}

        li {{
            margin-bottom: 0.35em;
        }}

        li > p {{
            margin-bottom: 0.4em;
        }}

        /* Task Lists */
        ul.contains-task-list, ul.task-list {{
            list-style-type: none;
            padding-left: 6px;
        }}

        .task-list-item {{
            display: flex;
            align-items: flex-start;
            margin-bottom: 0.4em;
        }}

        .task-list-item input[type=""checkbox""] {{
            appearance: none;
            -webkit-appearance: none;
            width: 16px;
            height: 16px;
            margin-right: 8px;
            margin-top: 3px;
            border: 1px solid var(--border-strong);
            border-radius: 0;
            background-color: var(--bg-primary);
            cursor: default;
            position: relative;
            flex-shrink: 0;
        }}

        .task-list-item input[type=""checkbox""]:checked {{
            background-color: var(--win10-accent);
            border-color: var(--win10-accent);
        }}

        .task-list-item input[type=""checkbox""]:checked::after {{
            content: ""✓"";
            position: absolute;
            top: -2px;
            left: 2px;
            font-size: 12px;
            color: #FFFFFF;
            font-weight: bold;
        }}

        /* Blockquotes */
        blockquote {{
            margin: 1.3em 0;
            padding: 10px 18px;
            background-color: var(--blockquote-bg);
            border-left: 4px solid var(--win10-accent);
            color: var(--text-secondary);
        }}

        blockquote p:last-child {{
            margin-bottom: 0;
        }}

        /* GitHub-style Alerts / Callouts */
        .markdown-alert {{
            padding: 12px 18px;
            margin: 1.3em 0;
            border-left: 4px solid var(--note-border);
            background-color: var(--note-bg);
            border-radius: 0;
        }}

        .markdown-alert-title {{
            font-weight: 600;
            font-size: 14px;
            display: flex;
            align-items: center;
            margin-bottom: 6px;
        }}

        .markdown-alert.markdown-alert-note {{
            border-left-color: var(--note-border);
            background-color: var(--note-bg);
        }}
        .markdown-alert.markdown-alert-tip {{
            border-left-color: var(--tip-border);
            background-color: var(--tip-bg);
        }}
        .markdown-alert.markdown-alert-warning {{
            border-left-color: var(--warning-border);
            background-color: var(--warning-bg);
        }}
        .markdown-alert.markdown-alert-important {{
            border-left-color: var(--note-border);
            background-color: var(--note-bg);
        }}
        .markdown-alert.markdown-alert-caution {{
            border-left-color: var(--caution-border);
            background-color: var(--caution-bg);
        }}

        /* Code Blocks and Inline Code */
        code {{
            font-family: Consolas, ""Cascadia Code"", ""Courier New"", monospace;
            font-size: 13.5px;
            padding: 2px 6px;
            background-color: var(--code-bg);
            border: 1px solid var(--code-border);
            border-radius: 0;
            color: var(--text-primary);
        }}

        /* Unified Code Block Box (Windows 10 flat card style) */
        .code-block-container {{
            margin: 1.3em 0;
            border: 1px solid var(--code-border);
            background-color: var(--code-bg);
            border-radius: 0;
            overflow: hidden;
        }}

        .code-header {{
            display: flex;
            justify-content: space-between;
            align-items: center;
            background-color: var(--table-header);
            border-bottom: 1px solid var(--code-border);
            padding: 6px 14px;
            font-size: 11.5px;
            color: var(--text-muted);
            font-family: ""Segoe UI"", -apple-system, sans-serif;
            font-weight: 600;
            letter-spacing: 0.5px;
            user-select: none;
        }}

        .code-lang-label {{
            font-size: 11px;
            text-transform: uppercase;
            color: var(--text-secondary);
        }}

        .copy-code-btn {{
            background-color: transparent;
            border: 1px solid var(--border-strong);
            color: var(--text-secondary);
            padding: 2px 10px;
            font-size: 11px;
            font-family: ""Segoe UI"", sans-serif;
            cursor: pointer;
            border-radius: 0;
            transition: all 0.15s ease;
        }}

        .copy-code-btn:hover {{
            background-color: var(--win10-accent);
            border-color: var(--win10-accent);
            color: #FFFFFF;
        }}

        .code-block-container pre {{
            margin: 0;
            border: none;
            border-radius: 0;
            background-color: transparent;
            padding: 14px 18px;
            overflow-x: auto;
        }}

        .code-block-container pre code {{
            padding: 0;
            background-color: transparent;
            border: none;
            font-size: 13.5px;
            line-height: 1.55;
            display: block;
            tab-size: 4;
            color: var(--text-primary);
        }}

        pre {{
            background-color: var(--code-bg);
            border: 1px solid var(--code-border);
            padding: 14px 18px;
            margin: 1.3em 0;
            overflow-x: auto;
            border-radius: 0;
        }}

        /* Tables (Windows 10 crisp table style) */
        table {{
            width: 100%;
            border-collapse: collapse;
            margin: 1.3em 0;
            font-size: 14px;
            border: 1px solid var(--border-color);
        }}

        th {{
            background-color: var(--table-header);
            color: var(--text-primary);
            font-weight: 600;
            text-align: left;
            padding: 10px 14px;
            border: 1px solid var(--border-color);
            border-bottom: 2px solid var(--border-strong);
        }}

        td {{
            padding: 8px 14px;
            border: 1px solid var(--border-color);
            color: var(--text-primary);
        }}

        tr:nth-child(even) {{
            background-color: var(--table-row-alt);
        }}

        tr:hover {{
            background-color: var(--win10-accent-light);
        }}

        /* Images */
        img {{
            max-width: 100%;
            height: auto;
            border: 1px solid var(--border-color);
            margin: 1.1em 0;
            display: block;
        }}

        /* Keyboard KBD tag */
        kbd {{
            display: inline-block;
            padding: 2px 6px;
            font-size: 11px;
            line-height: 1.4;
            color: var(--text-primary);
            background-color: var(--bg-secondary);
            border: 1px solid var(--border-strong);
            box-shadow: inset 0 -1px 0 var(--border-strong);
            border-radius: 0;
            font-family: Consolas, ""Segoe UI"", monospace;
        }}
    </style>
</head>
<body>
    <article id=""markdown-content"">
        {htmlBody}
    </article>

    <script>
        // Setup unified code block containers with header and copy button
        document.querySelectorAll('pre').forEach((pre) => {{
            const code = pre.querySelector('code');
            if (!code) return;

            let lang = '';
            const classes = code.className.split(' ');
            for (const c of classes) {{
                if (c.startsWith('language-')) {{
                    lang = c.replace('language-', '');
                    break;
                }}
            }}

            const container = document.createElement('div');
            container.className = 'code-block-container';

            const header = document.createElement('div');
            header.className = 'code-header';
            header.innerHTML = `<span class=""code-lang-label"">${{lang ? lang.toUpperCase() : 'CODE'}}</span><button class=""copy-code-btn"" onclick=""copyCode(this)"">Копировать</button>`;

            pre.parentNode.insertBefore(container, pre);
            container.appendChild(header);
            container.appendChild(pre);
        }});

        function copyCode(btn) {{
            const container = btn.closest('.code-block-container');
            const code = container ? container.querySelector('pre code') : null;
            if (code) {{
                const textToCopy = code.innerText;

                // Send to WinUI 3 host to set Windows System Clipboard natively
                if (window.chrome && window.chrome.webview) {{
                    window.chrome.webview.postMessage({{ type: 'copyToClipboard', text: textToCopy }});
                }}

                // Fallback attempt in browser
                try {{
                    if (navigator.clipboard && navigator.clipboard.writeText) {{
                        navigator.clipboard.writeText(textToCopy).catch(() => {{}});
                    }}
                }} catch (e) {{}}

                const orig = btn.innerText;
                btn.innerText = 'Скопировано!';
                btn.style.backgroundColor = 'var(--win10-accent)';
                btn.style.borderColor = 'var(--win10-accent)';
                btn.style.color = '#FFFFFF';
                setTimeout(() => {{
                    btn.innerText = orig;
                    btn.style.backgroundColor = '';
                    btn.style.borderColor = '';
                    btn.style.color = '';
                }}, 1800);
            }}
        }}

        // Smooth scroll to heading by ID and pulse highlight
        function scrollToHeading(headingId) {{
            if (!headingId) return;
            const el = document.getElementById(headingId);
            if (el) {{
                el.scrollIntoView({{ behavior: 'smooth', block: 'start' }});
                el.classList.remove('heading-target-pulse');
                void el.offsetWidth; // trigger reflow
                el.classList.add('heading-target-pulse');
            }}
        }}

        // Intercept link clicks to send external URLs to WinUI host
        document.addEventListener('click', (e) => {{
            const link = e.target.closest('a');
            if (link) {{
                const href = link.getAttribute('href');
                if (href && (href.startsWith('http://') || href.startsWith('https://') || href.startsWith('mailto:'))) {{
                    e.preventDefault();
                    if (window.chrome && window.chrome.webview) {{
                        window.chrome.webview.postMessage({{ type: 'openUrl', url: href }});
                    }} else {{
                        window.open(href, '_blank');
                    }}
                }} else if (href && href.startsWith('#')) {{
                    e.preventDefault();
                    scrollToHeading(decodeURIComponent(href.substring(1)));
                }}
            }}
        }});

        // Track active heading on scroll and notify WinUI host
        let scrollTimeout;
        let lastReportedHeading = '';

        function findActiveHeading() {{
            const headings = Array.from(document.querySelectorAll('h1[id], h2[id], h3[id], h4[id], h5[id], h6[id]'));
            if (headings.length === 0) return;

            let currentActive = headings[0].id;
            const scrollPos = window.scrollY + 90;

            for (let i = 0; i < headings.length; i++) {{
                const h = headings[i];
                if (h.offsetTop <= scrollPos) {{
                    currentActive = h.id;
                }} else {{
                    break;
                }}
            }}

            // Check if near bottom of document
            if ((window.innerHeight + window.scrollY) >= (document.documentElement.scrollHeight - 30)) {{
                currentActive = headings[headings.length - 1].id;
            }}

            if (currentActive && currentActive !== lastReportedHeading) {{
                lastReportedHeading = currentActive;
                if (window.chrome && window.chrome.webview) {{
                    window.chrome.webview.postMessage({{ type: 'headingVisible', id: currentActive }});
                }}
            }}
        }}

        window.addEventListener('scroll', () => {{
            clearTimeout(scrollTimeout);
            scrollTimeout = setTimeout(findActiveHeading, 30);
        }}, {{ passive: true }});

        // Initial check on load
        window.addEventListener('load', () => setTimeout(findActiveHeading, 100));
        setTimeout(findActiveHeading, 200);

        // Dynamic theme changer
        function setTheme(theme) {{
            document.documentElement.setAttribute('data-theme', theme);
        }}
    </script>
</body>
</html>";
    }
}
