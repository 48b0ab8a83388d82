using Android.Webkit;

namespace zalnotor
{
	// Chrome client of the app's WebViews (LmsPage, LessonPage); the defaults of WebChromeClient serve them.
	class WChromeClient : WebChromeClient
	{
	}
}
