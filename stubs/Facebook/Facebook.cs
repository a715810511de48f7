// Stand-in for the Facebook toolkit's types that the upload handlers use.
namespace Facebook.Schema
{
  public class photo { }

  public class video { }
}

namespace Facebook.Utility
{
  public class FacebookException : System.Exception { }
}

namespace Facebook.Rest
{
  // The toolkit calls these when an asynchronous photo or video upload ends.
  public delegate void UploadPhotoCallback(Facebook.Schema.photo result, object state, Facebook.Utility.FacebookException e);

  public delegate void UploadVideoCallback(Facebook.Schema.video result, object state, Facebook.Utility.FacebookException e);
}

namespace Facebook.Session
{
}
