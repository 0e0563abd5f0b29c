/*
 * Checks that a model saved under a name reads back, and that between Dispose and the next Init
 * reads give null and saves report false.
 */
using SolnoRen.Models;
using SolnoRen.Utility;
using Xunit;

namespace SolnoRen.Tests.Utility
{
    public class IsolatedStorageHelperTests
    {
        [Fact]
        public void SavedModelReadsBackAndNothingIsSavedAfterDisposeUntilInit()
        {
            IsolatedStorageHelper.Init();
            Assert.True(IsolatedStorageHelper.SaveObjectToFile(new AppVersionModel { AppVersion = "2.1" }, "StorageTest"));
            Assert.Equal("2.1", IsolatedStorageHelper.GetObjectFromFile<AppVersionModel>("StorageTest").AppVersion);

            // After Dispose, even the file saved earlier cannot be read, so storage stays unusable
            // until Init runs again.
            IsolatedStorageHelper.Dispose();
            Assert.Null(IsolatedStorageHelper.GetObjectFromFile<AppVersionModel>("StorageTest"));
            Assert.False(IsolatedStorageHelper.SaveObjectToFile(new AppVersionModel { AppVersion = "2.2" }, "StorageTest"));
            Assert.Null(IsolatedStorageHelper.GetObjectFromFile<AppVersionModel>("StorageTest"));

            IsolatedStorageHelper.Init();
            Assert.True(IsolatedStorageHelper.SaveObjectToFile(new AppVersionModel { AppVersion = "2.3" }, "StorageTest"));
            // Removes the test file so no StorageTest entry is left for later tests.
            Assert.True(IsolatedStorageHelper.RemoveObjectFromFile("StorageTest"));
        }
    }
}
