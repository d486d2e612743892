// Stand-in for the Matrix42 host's common helpers and global configuration: not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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
            return HtmlEntity.DeEntitize(document.DocumentNode.InnerText).Trim();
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
