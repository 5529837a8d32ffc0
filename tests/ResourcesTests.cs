/*
 * Checks through reflection that each static non-public Icon, Bitmap or string property of
 * Resources returns a value, reporting the property's name on failure, then that four text
 * resources contain expected words.
 */
using System.Drawing;
using com.dorsator.sync.Properties;
using Xunit;

namespace com.dorsator.sync.tests
{
    public class ResourcesTests
    {
        [Fact]
        public void EveryResourceTheDesignerFileReadsIsThere()
        {
            foreach (var property in typeof(Resources).GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
            {
                // Properties of any other type are skipped.
                if (property.PropertyType == typeof(Icon) || property.PropertyType == typeof(Bitmap) || property.PropertyType == typeof(string))
                {
                    Assert.True(property.GetValue(null) != null, property.Name);
                }
            }
            Assert.Contains("Log4Net", Resources.log4net_notice);
            Assert.Contains("Newtonsoft.Json", Resources.newtonsoft_notice);
            Assert.Contains("Winsparkle", Resources.winsparkle_notice);
            Assert.Contains("assemblyIdentity", Resources.Application_Manifest);
        }
    }
}
