using System.Collections.Generic;
using Nordetra.Text;
using Xunit;

namespace Nordetra.Tests
{
    public class TextTests
    {
        [Fact]
        public void FillsHtmlTemplateEncodedAndLocalized()
        {
            var greeting = "Hello";
            var template = new DynamicTemplate("<p>@greeting@ [name][missing]</p>", DynamicTemplateFormat.Html, key => key == "greeting" ? greeting : key);

            var text = template.ApplyTemplate(new Dictionary<string, string> { { "name", "<b>Ann & Bo</b>" } });

            Assert.Equal("<p>Hello &lt;b&gt;Ann &amp; Bo&lt;/b&gt;</p>", text);

            greeting = "Hej";
            Assert.Equal("<p>Hej Bo</p>", template.ApplyTemplate(new Dictionary<string, string> { { "name", "Bo" } }));
        }

        [Fact]
        public void LeavesOrCustomEncodesItemsTheCallerNames()
        {
            var template = new DynamicTemplate("[raw]|[custom]|[plain]", DynamicTemplateFormat.Html);
            var items = new Dictionary<string, string> { { "raw", "<i>" }, { "custom", "<i>" }, { "plain", "<i>" } };

            var text = template.ApplyTemplate(items, value => value.ToUpperInvariant().Replace("<", "{"), name => name == "custom", name => name == "raw");

            Assert.Equal("<i>|{I>|&lt;i&gt;", text);
        }
    }
}
