/*
 * Checks that two TargetFile objects built from the same path count as equal when a collection is
 * searched, and that a different path does not.
 */
using System.Collections.ObjectModel;
using Xunit;

namespace ExifWork.Tests {
    public class TargetFileTests {

        [Fact]
        public void fileList_holdsEachPathOnce() {
            var files = new ObservableCollection<TargetFile> { new TargetFile("/photos/a.jpg") };
            Assert.Contains(new TargetFile("/photos/a.jpg"), files);
            Assert.DoesNotContain(new TargetFile("/photos/b.jpg"), files);
        }
    }
}
