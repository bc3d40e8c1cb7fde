using Xunit;

namespace fenrivo.tests
{
    public class util_tests
    {
        [Fact]
        public void shell_to_argv_splits_quoted_arguments()
        {
            Assert.Equal(new[] { "a b", "c", "" }, util.shell_to_argv("\"a b\" c \"\"", false));
        }
    }
}
