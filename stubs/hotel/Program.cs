// Stand-in for the installed hotel program: it does nothing.
static class Program
{
	static void Main()
	{
	}
}
