/*
 * Signature for Notice subscribers, who receive each notice's type and data.
 */
namespace Python
{
	public delegate void NoticeEventHandler(object sender, NoticeEventArgs e);
}
