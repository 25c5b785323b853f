/*
 * Declares a parameterless delegate returning a result, for wrapping API calls.
 */
namespace PrinoVex.Web.Google
{
	public delegate TResult InvokeApi<TResult>();
}
