/*
 * Settings for the help page's styling and URL display, plus a built-in default stylesheet. The
 * two string settings start as empty strings rather than null, and the flag starts as false. As a
 * result, a freshly constructed Options can be read without null checks. DefaultCSS_0 is static
 * and does not depend on any instance. Its selectors match these names in CSSClasses: HttpMethod,
 * heading1, MainMethodsMenuItem, MainMethodsMenuInnerItem, Badge and Uri.
 */
using System;

namespace WCFRestHelpPageGenerator
{
    /// <summary>
    /// Public, unlike the internal helper classes beside it that have no access modifier, so code
    /// outside this assembly can create and fill it.
    /// </summary>
    public class Options
    {
        /// <summary>
        /// Holds stylesheet text as a string. It starts as an empty string rather than null, so a
        /// caller who never sets it still reads a usable value.
        /// </summary>
        public string CSSToEmbed { get; set; } = "";
        /// <summary>
        /// Holds an external stylesheet link as a string. The empty default means an unset link
        /// reads as an empty string, not null, so a test for emptiness tells whether one was given.
        /// </summary>
        public string ExternalCSSLink { get; set; } = "";
        /// <summary>
        /// Plain auto-property with no initializer, so it is false until a caller sets it.
        /// </summary>
        public bool IncludeFullUrlInMethodDescription { get; set; }
        /// <summary>
        /// Does no work of its own; the property initializers run before this body and supply all
        /// the defaults.
        /// </summary>
        public Options()
        {
        }

        /// <summary>
        /// Inside this verbatim string a doubled quote stands for one quote, so the font list reads
        /// "Liberation Mono" in the CSS. The layout pins a 600px-wide MainMethodsMenu to the left
        /// edge and gives MethodsSubPage a 600px left margin, so content starts just right of the
        /// menu. At 1024px screen width or less, the menu is hidden and the margin drops to 30px.
        /// Badge draws each verb label as a 70px gray box. Badge_get, Badge_post, Badge_put,
        /// Badge_delete and Badge_patch change only its background color.
        /// </summary>
        public static string DefaultCSS_0 => @"body {
    margin: 0;
}

#content {
}


.HttpMethod {
    color: #264c80;
    font-family: Consolas;
    font-size: 18px;
    font-weight: normal;
}

.description {
    color: black;
    font-family: Consolas;
    font-size: 16px;
    font-weight: normal;
}



.heading1 {
    background-color: #264c80;
    color: #ffffff;
    font-family: Consolas;
    font-size: 20px;
    font-weight: normal;
    margin: 0em 0em 10px -20px;
    padding-bottom: 8px;
    padding-left: 30px;
    padding-top: 16px;
}

.example {
    color: #264c80;
    font-family: Consolas;
    font-size: 18px;
    font-weight: normal;
}

.Uri {
    color: black;
    font-family: Consolas;
    font-size: 16px;
    font-weight: normal;
}

.MethodsSubPage {
    margin-left: 600px;
    margin-right:30px;
}


@media screen and (max-width: 1024px) {
    .MainMethodsMenu {
        display: none !important;
    }
    .MethodsSubPage{
        margin-left:30px;
    }
}


.MainMethodsMenu{
position: fixed;
   top: 0;
   left: 0;
   bottom: 0;
   width:600px;
   overflow-y: auto;
   float:left;
	
}

.MainMethodsMenuItem {
    font-size: 18px;
    margin: auto;
    display: block;
    margin: 2px 0px;
}

.MainMethodsMenuInnerItem{
	display: inline-block;
}

.Badge {
    display: inline-block;
    min-width: 10px;
    padding: 3px 7px;
    font-size: 14px;
    text-align: center;
    white-space: nowrap;
    vertical-align: middle;
    background-color: #777;
    border-radius: 0;
    text-transform: uppercase;
    width: 70px;
    font-weight: normal;
    color: #f3f3f6;
    line-height: normal;
    margin-right: 10px;
}

.Badge_get {
    background-color: #264c80;
}

.Badge_post {
    background-color: #6cbd7d;
}

.Badge_put {
    background-color: #22bac4;
}

.Badge_delete {
    background-color: #d26460;
}

.Badge_patch {
    background-color: #ccc444;
}


.CodeMirror pre {
    line-height: 16px;
}

.topOfPageHeader {
    background-color: #264c80;
    color: #ffffff;
    font-family: Consolas;
    font-size: 26px;
    font-weight: normal;
    margin: 0em 0em 10px -20px;
    padding-bottom: 8px;
    padding-left: 30px;
    padding-top: 16px;
}

.CodeMirror {
    position: absolute;
    top: 0;
    left: 0;
    right: 0;
    bottom: 0;
    width: auto;
    height: auto;
}

.CodeMirror-scroll {
    padding: 30px;
    box-sizing: border-box;
}

#out {
    width: 960px;
    margin: 0 auto;
    overflow: auto;
    padding: 10px;
    padding-left: 20px;
    color: #444;
    font-family: Georgia, Palatino, 'Palatino Linotype', Times, 'Times New Roman', serif;
    font-size: 16px;
    line-height: 1.5em
}

#menu {
    display: none;
    position: fixed;
    background-color: #111;
    border-radius: 5px;
    top: 50%;
    left: 50%;
    width: 250px;
    height: 150px;
    margin-top: -75px;
    margin-left: -125px;
    z-index: 99;
    text-align: center;
    color: white;
}

    #menu > span {
        display: block;
        font-size: 1.5em;
        line-height: 1.3;
        margin-top: 0.25em;
    }

    #menu > div {
        display: inline-block;
        width: 100px;
        text-align: center;
        vertical-align: top;
        cursor: pointer;
        opacity: 0.7;
    }

        #menu > div:hover {
            opacity: 1;
        }

    #menu svg {
        width: 64px;
        height: 64px;
        margin: 0 auto;
        display: block;
    }

    #menu path {
        fill: #fff;
    }

#close-menu {
    position: absolute;
    top: 5px;
    right: 9px;
    color: white;
    cursor: pointer;
}

.emoji {
    width: 1em;
    height: 1em;
    vertical-align: baseline;
}

@media screen and (max-width: 1024px) {
    #in {
        display: none;
    }

    #out {
        left: 0;
        padding-left: 10px;
    }
}

.cm-header-1 {
    font-size: 2em;
}

.cm-header-2 {
    font-size: 1.75em;
}

.cm-header-3 {
    font-size: 1.5em;
}

.cm-header-4 {
    font-size: 1.3em;
}

.cm-header-5 {
    font-size: 1.2em;
}

.cm-header-6 {
    font-size: 1.15em;
}

.cm-quote {
    color: #90a959;
    font-style: italic;
}

.view #in {
    display: none;
}

.view #out {
    left: 0;
    padding-left: 10px;
}

a {
    color: #0645ad;
    text-decoration: none;
}

    a:visited {
        color: #0b0080;
    }

    a:hover {
        color: #06e;
    }

    a:active {
        color: #faa700;
    }

    a:focus {
        outline: thin dotted;
    }

    a:hover, a:active {
        outline: 0;
    }

p {
    margin: 1em 0;
}

img {
    max-width: 100%;
}

h1, h2, h3, h4, h5, h6 {
    font-weight: normal;
    color: #111;
    line-height: 1em;
    margin: 0 auto;
}

h4, h5, h6 {
    font-weight: bold;
}

h1 {
    font-size: 2.5em;
}

h2 {
    font-size: 2em;
    border-bottom: 1px solid silver;
    padding-bottom: 5px;
}

h3 {
    font-size: 1.8em;
}

h4 {
    font-size: 1.5em;
}

h5 {
    font-size: 1em;
}

h6 {
    font-size: 0.9em;
}

h3 {
    padding: 5px;
    background-color: #acc8ef;
}

blockquote {
    color: #666666;
    margin: 0;
    padding-left: 3em;
    border-left: 0.5em #EEE solid;
}

hr {
    display: block;
    height: 2px;
    border: 0;
    border-top: 1px solid #aaa;
    border-bottom: 1px solid #eee;
    margin: 1em 0;
    padding: 0;
}

pre, code {
    color: #000;
    font-family: Consolas, ""Liberation Mono"", Menlo, Courier, monospace;
    font-size: 0.94em; /* 0.94 = 0.88 + (1.00 - 0.88) / 2 */
    border-radius: 3px;
    background-color: #F8F8F8;
    border: 1px solid #CCC;
}

pre {
    white-space: pre;
    white-space: pre-wrap;
    word-wrap: break-word;
    padding: 5px;
}

    pre code {
        border: 0px !important;
        background: transparent !important;
        line-height: 1.3em;
    }

code {
    padding: 0 3px 0 3px;
}

sub, sup {
    font-size: 75%;
    line-height: 0;
    position: relative;
    vertical-align: baseline;
}

sup {
    top: -0.5em;
}

sub {
    bottom: -0.25em;
}

ul, ol {
    margin: 1em 0;
    padding: 0 0 0 2em;
}

li p:last-child {
    margin: 0
}

dd {
    margin: 0 0 0 2em;
}

img {
    border: 0;
    -ms-interpolation-mode: bicubic;
    vertical-align: middle;
}

table {
    border-collapse: collapse;
    border-spacing: 0;
}

td, th {
    vertical-align: top;
    padding: 4px 10px;
    border: 1px solid #bbb;
}

tr:nth-child(even) td, tr:nth-child(even) th {
    background: #eee;
}
";

    }
}
