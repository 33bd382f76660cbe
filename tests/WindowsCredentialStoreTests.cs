/*
 * Checks that secrets can be stored, replaced, read and deleted, and that failed reads and deletes
 * return null or false while writing an error code to standard error. StandardError temporarily
 * swaps Console.Error for a StringWriter so a test can assert on that error text. Each test cleans
 * up the target it wrote.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The only tests that write to standard error, so redirecting it here races no other class.
    /// </summary>
    public class WindowsCredentialStoreTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own target name.
        /// </summary>
        private readonly string target = "tests-" + Guid.NewGuid();

        private static string StandardError(Action action)
        {
            var error = Console.Error;
            var writer = new StringWriter();
            Console.SetError(writer);
            try
            {
                action();
            }
            finally
            {
                // The original writer is restored in finally, so an exception from the action
                // cannot leave standard error redirected.
                Console.SetError(error);
            }
            return writer.ToString();
        }

        [Fact]
        public void SetSecretStoresAndReplacesTheSecret()
        {
            Assert.True(WindowsCredentialStore.SetSecret(target, "first secret"));
            Assert.Equal("first secret", WindowsCredentialStore.GetSecret(target));
            // A second SetSecret on the same target must succeed and replace the first value.
            Assert.True(WindowsCredentialStore.SetSecret(target, "two"));
            Assert.Equal("two", WindowsCredentialStore.GetSecret(target));
            WindowsCredentialStore.DeleteSecret(target);
        }

        [Fact]
        public void GetSecretOfAMissingTargetIsNullWithTheError()
        {
            // The variable starts non-null, so Assert.Null proves that GetSecret itself returned
            // null.
            string secret = "";
            var error = StandardError(() => secret = WindowsCredentialStore.GetSecret(target));
            Assert.Null(secret);
            Assert.Contains("CredRead failed with error code 1168", error);
        }

        [Fact]
        public void DeleteSecretDeletesOnce()
        {
            WindowsCredentialStore.SetSecret(target, "secret");
            Assert.True(WindowsCredentialStore.DeleteSecret(target));
            // The variable starts as true, so Assert.False proves that the second delete returned
            // false.
            var deleted = true;
            var error = StandardError(() => deleted = WindowsCredentialStore.DeleteSecret(target));
            Assert.False(deleted);
            Assert.Contains("CredDelete failed with error code 1168", error);
        }

        [Fact]
        public void AnEmptySecretReadsBackNull()
        {
            Assert.True(WindowsCredentialStore.SetSecret(target, ""));
            // Storing an empty string succeeds, but reading it back yields null rather than an
            // empty string.
            Assert.Null(WindowsCredentialStore.GetSecret(target));
            WindowsCredentialStore.DeleteSecret(target);
        }
    }
}
