namespace Install.Tests
{
    /// <summary>
    /// The outcome of one prerequisite test of a package or feature.
    /// </summary>
    public class TestResult
    {
        public bool Passed { get; set; }

        public string Message { get; set; }
    }
}
