using System.Collections.Generic;

namespace Install.Tests
{
    /// <summary>
    /// The prerequisite tests of a package or feature; a package's front end names the type to run.
    /// </summary>
    public interface ITestList
    {
        IList<TestResult> Run();
    }
}
