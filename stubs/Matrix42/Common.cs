// Stand-in for the Matrix42 host's common helpers and global configuration: not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HtmlAgilityPack;

namespace Matrix42.Common
{
    public static class AsqlHelper
    {
        /// <summary>Gives <c>column IN ('a', 'b')</c>, quotes in the values doubled.</summary>
        public static string BuildInCondition<T>(string column, IEnumerable<T> values)
        {
            return column + " IN (" + string.Join(", ", values.Select(value => "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'")) + ")";
        }

        /// <summary>Gives the date as an ASQL literal, in quotes when <paramref name="quoted"/> is set.</summary>
        public static string PrepareDateTime(DateTime value, bool quoted)
        {
            string text = value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return quoted ? "'" + text + "'" : text;
        }
    }

    public static class ConvertHelper
    {
        public static int ParseInt(object value, int defaultValue)
        {
            return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : defaultValue;
        }
    }
}

namespace Matrix42.Common.Html
{
    public static class HtmlConverter
    {
        public static string ConvertHtmlToPlainText(string html)
        {
            var document = new HtmlDocument();
            document.LoadHtml(html ?? string.Empty);
            var text = new StringBuilder();
            AppendText(document.DocumentNode, text);
            return HtmlEntity.DeEntitize(text.ToString()).Trim();
        }

        private static readonly string[] LineElements = { "p", "div", "li", "tr", "h1", "h2", "h3", "h4", "h5", "h6" };

        /// <summary>Appends the node's text; <c>br</c> and a block element that has not just ended one end a line.</summary>
        private static void AppendText(HtmlNode node, StringBuilder text)
        {
            if (node is HtmlTextNode textNode) text.Append(textNode.Text);
            foreach (HtmlNode child in node.ChildNodes) AppendText(child, text);
            if (node.Name == "br" || LineElements.Contains(node.Name) && !text.ToString().EndsWith(Environment.NewLine)) text.Append(Environment.NewLine);
        }
    }
}

namespace update4u.SPS.Utility.GlobalConfiguration
{
    public class GlobalConfigurationProvider
    {
        public static GlobalConfigurationProvider Instance { get; } = new GlobalConfigurationProvider();

        public ServiceDeskConfiguration ServiceDeskConfiguration { get; } = new ServiceDeskConfiguration();
    }

    public class ServiceDeskConfiguration
    {
        public bool TicketAndServiceRequestEnabled { get; set; } = true;
    }
}
