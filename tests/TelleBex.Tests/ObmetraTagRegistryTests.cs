/*
 * Checks the tag-rewriting helpers of ObmetraTagRegistry with table-driven xUnit theories, where
 * each InlineData row is an input and, when the text should change, the expected output.
 * ResolveAliases is tested three ways: readable aliases become canonical tags, other text passes
 * through untouched, and canonical text stays as it is. ResolveToolbarPositions and
 * StripEmptyBrackets each get a smaller table of their own.
 */
using TelleBex.Engine;
using Xunit;

namespace TelleBex.Tests
{
    public class ObmetraTagRegistryTests
    {
        // One case per rewrite family.
        [Theory]
        [InlineData("[H1] Project", "[#] Project")]
        [InlineData("[bold] Important", "[B] Important")]
        [InlineData("[ radio ] Mode", "[@] Mode")]
        [InlineData("[\"] Name", "\" Name")]
        [InlineData("[INPUT] Notes", "\" Notes")]
        [InlineData("[gaptop 10]", "[GAP-TOP 10]")]
        [InlineData("[MIN WIDTH :: 120]", "[MIN-WIDTH 120]")]
        [InlineData("[FILL COLOR: #4ea1ff]", "[FILL #4ea1ff]")]
        [InlineData("[KNOB :: AUTO]", "[LEVER AUTO]")]
        [InlineData("[VAL FLOAT]", "[VAL-FLOAT]")]
        [InlineData("[GRID LINES]", "[GRID]")]
        [InlineData("[STRIPES]", "[ZEBRA]")]
        [InlineData("[STRIPES :: #223344]", "[ZEBRA #223344]")]
        [InlineData("[WEB :: report] Open", "[WEB: report] Open")]
        [InlineData("[ROW] =2", "[=] =2")]
        [InlineData("[COMPACT]", "[COMPACT][ ]")]
        public void ResolveAliases_RewritesReadableTags(string input, string expected)
        {
            // The comparison is by exact string, so spacing and added parts count: "[COMPACT]"
            // must gain a trailing "[ ]", and "[\"] Name" must lose its brackets entirely.
            Assert.Equal(expected, ObmetraTagRegistry.ResolveAliases(input));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("[INPUT :: 4,fixed] Notes")]
        [InlineData("[TAB :: Geometry]")]
        [InlineData("[BUSY 200: Processing...]")]
        [InlineData("[ ] Size")]
        [InlineData("i2 [home] Tools [>Results] [B1] [RIGHT]")]
        [InlineData("[LEGEND][CIRCLE][H] [#4ea1ff]")]
        public void ResolveAliases_LeavesOtherTextUnchanged(string input)
        {
            // Null is one of the inputs, so ResolveAliases must return null for null rather than
            // throw or return an empty string.
            Assert.Equal(input, ObmetraTagRegistry.ResolveAliases(input));
        }

        [Theory]
        [InlineData("[#][##][###][B][@][*][!][^][SW][=][ZEBRA][GRID][VAL-INLINE]")]
        [InlineData("[GAP-TOP 10][MIN-WIDTH AUTO][FILL 120,40,200][LEVER 20][SNAP 0.5][RULER 10/2][VERTICAL 200][ZEBRA #223344]")]
        [InlineData("[COMPACT][ ] [WEB: report] \" Name")]
        public void ResolveAliases_IsIdempotentOnCanonicalInput(string canonical)
        {
            // Output fed back in must not change, so no alias rule may match its own canonical
            // result, such as [GRID] or [ZEBRA #223344].
            Assert.Equal(canonical, ObmetraTagRegistry.ResolveAliases(canonical));
        }

        [Theory]
        [InlineData("[LEFT][MENU] X", "LEFT MENU X")]
        [InlineData("Tools[ right ]", "Tools RIGHT")]
        [InlineData("RIGHT ^ [>>Data] [>Land Use] [32] LABELS Tools", "RIGHT ^ [>>Data] [>Land Use] [32] LABELS Tools")]
        public void ResolveToolbarPositions_UnbracketsPositions(string input, string expected)
        {
            // Position words inside brackets lose their brackets and are upper-cased, with a space
            // added where they touch text ("Tools[ right ]" becomes "Tools RIGHT"). Links and
            // number tags such as [>>Data] and [32] stay as they are.
            Assert.Equal(expected, ObmetraTagRegistry.ResolveToolbarPositions(input));
        }

        [Theory]
        [InlineData("[] Tools [ ]", " Tools ")]
        [InlineData("[home] Tools", "[home] Tools")]
        public void StripEmptyBrackets_RemovesOnlyEmptyBrackets(string input, string expected)
        {
            // Both "[]" and "[ ]" count as empty and are removed. Any bracket with text inside,
            // such as [home], is kept.
            Assert.Equal(expected, ObmetraTagRegistry.StripEmptyBrackets(input));
        }
    }
}
