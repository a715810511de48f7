/*
 * Tests drive Module1's FK* entry points against the in-process Flickr stub, acting as a native
 * caller with UTF-16 strings, caller-allocated buffers and raw struct offsets. The constructor
 * creates an engine and opens its exception trace, and Dispose releases it. Because
 * Module1.CurrentEngine and the stub's tokens, photos, sets and favourites are shared by the whole
 * process, the assembly runs its tests one at a time. Expected owners, names and the pro flag
 * assume that the first account in the accounts file is alice, 10001@N01.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays the native host: UTF-16 strings, caller-allocated buffers, the FK* calls.
public unsafe class EngineTests : IDisposable
{
  readonly void* h;

  /// <summary>
  /// Opening the trace here lets Error show the message of any failure in a test.
  /// </summary>
  public EngineTests()
  {
    h = Module1.FKCreate(W("key"), W("secret"));
    Module1.FKOpenExceptionTrace(h);
  }

  public void Dispose() => Module1.FKRelease(h);

  internal static ushort* W(string s) => (ushort*) Marshal.StringToHGlobalUni(s);

  internal static ushort* Buffer() => (ushort*) Marshal.AllocHGlobal(4096);

  internal static string S(ushort* p) => p == null ? null : new string((char*) p);

  /// <summary>
  /// Null after a successful call (see 617) and after the trace is closed (see 620).
  /// </summary>
  string Error => S(Module1.FKGetException(h));

  /// <summary>
  /// Builds the smallest file that the stub's PixelSize accepts: the 8-byte signature, the IHDR
  /// length 13 and type, big-endian width and height at 16 and 20, then bit depth 8 and colour type
  /// 2, zero-padded to 33 bytes. That 33 reappears below as the thumbnail size and the month's
  /// usage growth.
  /// </summary>
  static string Png(int width, int height)
  {
    byte[] d = new byte[33];
    new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }.CopyTo(d, 0);
    BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(16), width);
    BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(20), height);
    d[24] = 8;
    d[25] = 2;
    string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
    File.WriteAllBytes(path, d);
    return path;
  }

  /// <summary>
  /// FKCalUrl fetches the frob and FKInitApi trades it for a token, so the order cannot be swapped.
  /// </summary>
  void SignIn()
  {
    Assert.True(Module1.FKCalUrl(h, Buffer()));
    Assert.True(Module1.FKInitApi(h));
  }

  /// <summary>
  /// The default 2048 x 1536 is big enough for every labelled size, Large included.
  /// </summary>
  string Upload(int width = 2048, int height = 1536)
  {
    ushort* id = Buffer();
    Assert.True(Module1.FKUploadPhoto(h, W(Png(width, height)), W("title"), id));
    return S(id);
  }

  [Fact]
  public void CreateAndRelease()
  {
    void* other = Module1.FKCreate(W("key"), W("secret"));
    // The latest FKCreate becomes current, and releasing it leaves CurrentEngine null, not h.
    Assert.True(Module1.CurrentEngine == other);
    Module1.FKRelease(other);
    Assert.True(Module1.CurrentEngine == null);
  }

  [Fact]
  public void SignInUrlIsSignedAndItsFrobSignsInOnce()
  {
    ushort* url = Buffer();
    Assert.True(Module1.FKCalUrl(h, url));
    string address = S(url);
    string frob = address.Split("frob=")[1].Split('&')[0];
    // The expected signature is the MD5 of the secret followed by each parameter name and value in
    // order; perms is delete, the level the engine requests.
    string sig = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("secretapi_keykeyfrob" + frob + "permsdelete")));
    Assert.EndsWith("?api_key=key&perms=delete&frob=" + frob + "&api_sig=" + sig, address);
    Assert.True(Module1.FKInitApi(h));
    Assert.NotEmpty(S(Module1.FKToken(h)));
    // A frob signs in only once: the first FKInitApi removed it, so a second call fails.
    Assert.False(Module1.FKInitApi(h));
    Assert.Equal("Invalid frob", Error);
  }

  [Fact]
  public void SavedTokenSignsInASecondEngine()
  {
    SignIn();
    string token = S(Module1.FKToken(h));
    void* second = Module1.FKCreate(W("key"), W("secret"));
    // The stub keeps tokens in a static table, so a token saved from one engine is valid for
    // another.
    Assert.True(Module1.FKInitAuth(second, W(token)));
    Assert.Equal(token, S(Module1.FKToken(second)));
    Assert.False(Module1.FKInitAuth(second, W("no such token")));
    Module1.FKRelease(second);
  }

  [Fact]
  public void UploadNeedsSignInAndAnImage()
  {
    // Before sign-in there is no token, so the upload fails.
    Assert.False(Module1.FKUploadPhoto(h, W(Png(10, 10)), W("title"), Buffer()));
    SignIn();
    string text = Path.GetTempFileName();
    // An empty temp file is neither PNG nor JPEG.
    Assert.False(Module1.FKUploadPhoto(h, W(text), W("title"), Buffer()));
    Assert.Equal("Filetype was not recognised", Error);
    Assert.NotEmpty(Upload());
  }

  [Fact]
  public void SizesAndAddressesFallBackToWhatThePhotoHas()
  {
    SignIn();
    int width, height;
    ushort* thumb = Buffer(), largeThumb = Buffer(), url = Buffer();
    Assert.True(Module1.FKGetPhotoSizeAndURL(h, &width, &height, thumb, largeThumb, url, W(Upload())));
    // For 2048 x 1536 the size reported is Large: its 1024 edge gives 2048·1024/2048 = 1024 by
    // 1536·1024/2048 = 768.
    Assert.Equal((1024, 768), (width, height));
    Assert.StartsWith("file:///", S(url));
    // For 200 x 150, Small (240) and larger exceed the longest edge, so Thumbnail is reported:
    // 200·100/200 = 100 by 150·100/200 = 75.
    Assert.True(Module1.FKGetPhotoSizeAndURL(h, &width, &height, thumb, largeThumb, url, W(Upload(200, 150))));
    Assert.Equal((100, 75), (width, height));
    Assert.Equal(S(url), S(largeThumb));
    // "0" is never a photo id, since the stub's ids count up from the clock in milliseconds.
    Assert.False(Module1.FKGetPhotoSizeAndURL(h, &width, &height, thumb, largeThumb, url, W("0")));
  }

  [Fact]
  public void ThumbnailDownloadReportsTheBytesDownloaded()
  {
    SignIn();
    int width, height, size;
    ushort* thumb = Buffer();
    Module1.FKGetPhotoSizeAndURL(h, &width, &height, thumb, Buffer(), Buffer(), W(Upload()));
    byte* data = Module1.FKDownloadThumbnail(h, thumb, &size);
    // 33 is the whole PNG, because every size's address points at the stored original.
    Assert.Equal(33, size);
    Assert.Equal(0x89, data[0]);
    Module1.FKReleaseThumbnail(data);
  }

  [Fact]
  public void CommentFavouriteAndDelete()
  {
    SignIn();
    string id = Upload();
    Assert.True(Module1.FKAddCommentToPhoto(h, W(id), W("nice")));
    Assert.True(Module1.FKAddPhotoToFavorite(h, W(id)));
    long time;
    bool favourite;
    Assert.True(Module1.FKGetPhotoUploadTimeAndFavourite(h, &time, &favourite, W(id)));
    Assert.True(favourite);
    Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - time, 0, 60);
    Assert.True(Module1.FKRemovePhotoFromFav(h, W(id)));
    Module1.FKGetPhotoUploadTimeAndFavourite(h, &time, &favourite, W(id));
    Assert.False(favourite);
    // Removing a photo that is no longer a favourite fails.
    Assert.False(Module1.FKRemovePhotoFromFav(h, W(id)));
    Assert.True(Module1.FKDeletePhoto(h, W(id)));
    // Once the photo is deleted, actions on it fail with the not-found message.
    Assert.False(Module1.FKAddCommentToPhoto(h, W(id), W("gone")));
    Assert.Equal("Photo \"" + id + "\" not found", Error);
  }

  [Fact]
  public void UploadLimitCountsTheMonthsUploads()
  {
    SignIn();
    byte* status = (byte*) Marshal.AllocHGlobal(64);
    Assert.True(Module1.FKGetUploadLimit(h, (FKUploadLimit*) status));
    long used = *(long*) (status + 24);
    Upload();
    Assert.True(Module1.FKGetUploadLimit(h, (FKUploadLimit*) status));
    // The month's usage grows by exactly the 33 bytes just uploaded; the 10 GB maximum at offset
    // 16 and the flag at 56 show a pro account.
    Assert.Equal(used + 33, *(long*) (status + 24));
    Assert.Equal(10L << 30, *(long*) (status + 16));
    Assert.True(*(bool*) (status + 56));
  }

  [Fact]
  public void ExceptionTraceKeepsTheLastFailureWhileOpen()
  {
    // No FKCalUrl came first, so there is no frob to trade.
    Assert.False(Module1.FKInitApi(h));
    Assert.Equal("Invalid frob", Error);
    Assert.True(Module1.FKCalUrl(h, Buffer()));
    // A successful call clears the last failure message.
    Assert.Null(Error);
    Module1.FKCloseExceptionTrace(h);
    // With the trace closed, a failure leaves no message.
    Assert.False(Module1.FKDeletePhoto(h, W("0")));
    Assert.Null(Error);
  }

  [Fact]
  public void OwnerAndOtherContacts()
  {
    SignIn();
    // Forcing a fresh lookup returns the same owner as the default call.
    foreach (bool force in new[] { false, true })
    {
      byte* owner = (byte*) Module1.FKGetOwner(h, force);
      Assert.Equal("10001@N01", S(*(ushort**) owner));
      Assert.Equal("alice", S(*(ushort**) (owner + 8)));
      Assert.Equal("https://www.flickr.com/buddyicons/10001@N01.jpg", S(*(ushort**) (owner + 16)));
      Assert.Equal("Vancouver, Canada", S(*(ushort**) (owner + 40)));
      Module1.FKReleaseContact((FKContact*) owner);
    }
    byte* bob = (byte*) Module1.FKGetContact(h, W("10002@N01"));
    Assert.Equal("bob", S(*(ushort**) (bob + 8)));
    Module1.FKReleaseContact((FKContact*) bob);
    // An unknown user gives a null contact and sets the not-found message.
    Assert.True(Module1.FKGetContact(h, W("nobody")) == null);
    Assert.Equal("User \"nobody\" not found", Error);
  }

  [Fact]
  public void AlbumWithTwoPhotos()
  {
    SignIn();
    byte* album = (byte*) Module1.FKCreateAlbum(h, W("holiday"), W(Upload()));
    string id = S(*(ushort**) album);
    // The album address is built from the owner's id and the new set id.
    Assert.Equal("https://www.flickr.com/photos/10001@N01/sets/" + id + "/", S(*(ushort**) (album + 32)));
    Assert.True(Module1.FKAddPhotoToAlbum(h, W(id), W(Upload())));
    Module1.FKReleaseAlbum((flickrAlbum*) album);
    // "0" names no set, so adding to it fails even with a valid photo.
    Assert.False(Module1.FKAddPhotoToAlbum(h, W("0"), W(Upload())));
    Assert.Equal("Photoset \"0\" not found", Error);
  }
}
