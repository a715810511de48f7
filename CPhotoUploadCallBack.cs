using System;
using Facebook.Schema;
using Facebook.Session;
using Facebook.Utility;
using Facebook.Rest;
using Facebook;

/// <summary>
/// Holds the completion handler for asynchronous photo uploads. The handler sets m_bComplete, so
/// the waiting code sees a finished upload.
/// </summary>
class CPhotoUploadCallBack
{
    /// <summary>
    /// Starts false and is set by AsyncPhotoCompleted when an upload completes.
    /// </summary>
    public static bool m_bComplete = false;


    /* void CPhotoUploadCallBack.AsyncPhotoCompleted(photo result,Object state
     *  ,global::Facebook.Utility.FacebookException e)
     * Callback invoked when an asynchronous photo upload completes.
     * Parameters:
     * photo: result, information about the uploaded photo 
     * state: the state object passed to the upload call, returned unchanged.
     * FacebookException e: If an exception has occured, this is non-null. 
     */

    public static void AsyncPhotoCompleted(photo result, Object state, global::Facebook.Utility.FacebookException e)
    {
        m_bComplete = true;
    }


}
