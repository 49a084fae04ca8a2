using System.Threading;
using System.Xml.Linq;
using SolteBex.Unified;
using Xunit;

namespace MineLia.Tests {
[Collection("Steam home")] public class LibraryTests {
 [Fact] public void SizesAreShownInArabicUnits() {
  Assert.Equal("0 بايت", LibraryOperation.Bytes(0)); Assert.Equal("1023 بايت", LibraryOperation.Bytes(1023)); Assert.Equal("1.5 كيلوبايت", LibraryOperation.Bytes(1536)); Assert.Equal("5 جيجابايت", LibraryOperation.Bytes(5L << 30));
 }
 [Fact] public void DiscoveryKeepsOnlyCandidatesThatHoldTheGame() {
  var game = Sample.Game(); var release = new LibraryRelease { Id = "lantern-road-1.0", Template = new XDocument(Sample.Load().Manifest) };
  Assert.Equal(new[] { game }, new LibraryEnvironment().Discover(release, new[] { "", System.IO.Path.GetTempPath(), game, game + "/" }, CancellationToken.None));
 }
}
}
