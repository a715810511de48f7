/*
 * Each test invokes a toolkit upload-completion handler through its delegate with a result and
 * null state and error, then checks that the handler's static flag shows completion.
 */
using Facebook.Rest;
using Xunit;

public class UploadCallbackTests
{
  [Fact]
  public void PhotoUploadHandlerShowsCompletion()
  {
    UploadPhotoCallback callback = CPhotoUploadCallBack.AsyncPhotoCompleted;
    callback(new Facebook.Schema.photo(), null, null);
    Assert.True(CPhotoUploadCallBack.m_bComplete);
  }

  [Fact]
  public void VideoUploadHandlerShowsCompletion()
  {
    UploadVideoCallback callback = CVideoUploadCallBack.AsyncVideoCompleted;
    callback(new Facebook.Schema.video(), null, null);
    Assert.True(CVideoUploadCallBack.m_bComplete);
  }
}
