/*
 * Entry point: exits with 0 when Run succeeds and 1 when it fails.
 */
namespace HaloApp;

class Driver
{
	static int Main(string[] args)
	{
		var app = new MainClass ();
		return app.Run () ? 0 : 1;
	}
}
