// The tests in tests/AddIn.Tests reach the add-in's internal types (written as an attribute,
// since the build makes no assembly info of its own: GenerateAssemblyInfo is off).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AddIn.Tests")]
