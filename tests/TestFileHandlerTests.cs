/*
 * xUnit theories that fix how TestFileHandler renames a base name for its creation flags and which
 * filter string it gives for each filtering mode.
 */
using Xunit;

namespace Melmedex.Rsm.TestingClients.Tests
{
    public class TestFileHandlerTests
    {
        /// <summary>
        /// Capitalization alternates lower and upper case from the first letter and keeps the
        /// extension, so testing becomes tEsTiNg. Spaces or special characters go in after the
        /// third letter, and a subdirectory is joined with a forward slash, so both flags give sub
        /// dir/tEs TiNg.in.
        /// </summary>
        [Theory]
        [InlineData(TestJobFileCreationFlags.None, null, "testing.in")]
        [InlineData(TestJobFileCreationFlags.HasCapitalization, null, "tEsTiNg.in")]
        [InlineData(TestJobFileCreationFlags.HasSpaces, null, "tes ting.in")]
        [InlineData(TestJobFileCreationFlags.HasSpecialCharacters, null, "tes!@#$%^&()_+-={}[];,.ting.in")]
        [InlineData(TestJobFileCreationFlags.HasCapitalization | TestJobFileCreationFlags.HasSpaces, "sub dir", "sub dir/tEs TiNg.in")]
        public void MangleBaseNameWithOptionsAppliesTheFlags(TestJobFileCreationFlags flags, string subdirectory, string expected)
        {
            var handler = new TestFileHandler(TestJobFileSize.Small, flags, TestJobFileFiltering.Automatic);

            Assert.Equal(expected, handler.MangleBaseNameWithOptions("testing.in", subdirectory));
        }

        /// <summary>
        /// Automatic gives an empty filter only when allowAutoBlank is set and the plain path
        /// otherwise. GlobMatch keeps the extension behind a star, and a name with no extension
        /// becomes one ? per character, eight for hostfile.
        /// </summary>
        [Theory]
        [InlineData(TestJobFileFiltering.Automatic, true, null, "outputfile.out", "")]
        [InlineData(TestJobFileFiltering.Automatic, false, "sub", "outputfile.out", "sub/outputfile.out")]
        [InlineData(TestJobFileFiltering.Explicit, true, "sub", "outputfile.out", "sub/outputfile.out")]
        [InlineData(TestJobFileFiltering.GlobMatch, true, "sub", "outputfile.out", "sub/*.out")]
        [InlineData(TestJobFileFiltering.GlobMatch, false, null, "hostfile", "????????")]
        public void GetGlobFromNameFollowsTheFiltering(TestJobFileFiltering filtering, bool allowAutoBlank, string subdirectory, string fileName, string expected)
        {
            var handler = new TestFileHandler(TestJobFileSize.Small, TestJobFileCreationFlags.None, filtering);

            Assert.Equal(expected, handler.GetGlobFromName(subdirectory, fileName, allowAutoBlank));
        }
    }
}
