[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("alvatix.Tests")]
