// Stand-in for the HCIMemTestController library (not served by any registry): only what the
// program uses. MainForm creates one Controller; nothing in the program calls it further.
namespace HCIMemTestController
{
	public class Controller
	{
	}
}
