/*
 * Checks the configuration pages the plug-in lists. Each page must load from an embedded resource,
 * and each HTML page must load its script through a configurationpage?name= link. Every quoted
 * /IxviTix/ path in a script must be the start of a RouteAttribute path declared in the plug-in's
 * assembly, and the admin script must contain the plugin's id.
 */
using System.Text.RegularExpressions;
using IxviTix.Emby;
using MediaBrowser.InMemory;
using MediaBrowser.Model.Services;
using Xunit;

namespace IxviTix.Tests;

/// <summary>Job 13: the pages the plug-in lists are in its assembly, load their scripts by page name and
/// call routes the plug-in serves.</summary>
public class PageTests
{
    [Fact]
    public void Each_listed_page_is_embedded_and_its_script_calls_only_served_routes()
    {
        var plugin = new Plugin(new ApplicationPaths(Directory.CreateTempSubdirectory("pages-").FullName), new XmlSerializer());
        // An embedded resource path with no matching resource gives a null stream, which fails the
        // assertion right here.
        var pages = plugin.GetPages().ToDictionary(p => p.Name, p =>
        {
            using var stream = typeof(Plugin).Assembly.GetManifestResourceStream(p.EmbeddedResourcePath);
            Assert.NotNull(stream);
            return new StreamReader(stream).ReadToEnd();
        });
        var routes = typeof(Plugin).Assembly.GetTypes()
            .SelectMany(t => t.GetCustomAttributes(typeof(RouteAttribute), false).Cast<RouteAttribute>())
            .Select(r => r.Path).ToList();
        foreach (var (html, script) in new[] { ("IxviTixUser", "IxviTixUserJs"), ("IxviTixAdmin", "IxviTixAdminJs") })
        {
            Assert.Contains("configurationpage?name=" + script + "\"", pages[html]);
            // Only single-quoted strings that begin with /IxviTix/ are collected. A path written
            // in double quotes or built up from parts is not checked.
            var called = Regex.Matches(pages[script], @"'(/IxviTix/[^']*)'").Select(m => m.Groups[1].Value).ToList();
            Assert.NotEmpty(called);
            // The match is by prefix, so a called path that is only the start of a route, such as
            // the part before a placeholder, also passes.
            Assert.All(called, path => Assert.Contains(routes, r => r.StartsWith(path, StringComparison.Ordinal)));
        }
        // The id is compared as the text that Guid.ToString() gives.
        Assert.Contains(plugin.Id.ToString(), pages["IxviTixAdminJs"]);
    }
}
