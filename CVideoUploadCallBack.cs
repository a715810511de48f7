using System;
using Facebook.Schema;
using Facebook.Session;
using Facebook.Utility;
using Facebook.Rest;
using Facebook;

/// <summary>
/// Holds the completion handler for asynchronous video uploads. The handler sets m_bComplete, so
/// the waiting code sees a finished upload.
/// </summary>
class CVideoUploadCallBack
{
    /// <summary>
    /// Starts false and is set by AsyncVideoCompleted when an upload completes.
    /// </summary>
    public static bool m_bComplete = false;


    /* void CVideoUploadCallBack.AsyncVideoCompleted(video result,Object state
     *  ,global::Facebook.Utility.FacebookException e)
     * Callback invoked when an asynchronous video upload completes.
     * Parameters:
     * video: result, information about the uploaded video 
     * state: the state object passed to the upload call, returned unchanged.
     * FacebookException e: If an exception has occured, this is non-null. 
     */
    public static void AsyncVideoCompleted(video result, Object state, global::Facebook.Utility.FacebookException e)
    {
        m_bComplete = true;
    }
}
