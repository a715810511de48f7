// Plays the native host: makes the FK* calls as a native program would, with UTF-16 strings and
// caller-allocated output buffers, on the images named on the command line, and prints each result.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Facebook.Rest;

unsafe
{
  // Copies the string to unmanaged memory as null-terminated UTF-16, the form in which every FK*
  // call takes its string arguments.
  ushort* W(string s) => (ushort*) Marshal.StringToHGlobalUni(s);
  // 4096 bytes hold 2047 UTF-16 characters plus the terminator, for a string that a call writes
  // back.
  ushort* Buffer() => (ushort*) Marshal.AllocHGlobal(4096);
  string S(ushort* p) => p == null ? null : new string((char*) p);

  // Every later FK* call takes this engine handle, up to FKRelease near the end.
  void* h = Module1.FKCreate(W("example-key"), W("example-secret"));
  bool Report(string what, bool ok)
  {
    // The message comes from the exception trace opened below; once that trace is closed,
    // FKGetException gives null.
    Console.WriteLine(ok ? what + ": ok" : what + ": failed: " + S(Module1.FKGetException(h)));
    return ok;
  }
  string PrintContact(string what, FKContact* contact)
  {
    // The contact holds string pointers at offsets 0 (user id), 8 (name), 16 (icon address) and 40
    // (location), read before the contact is released.
    byte* c = (byte*) contact;
    if (Report(what, c != null))
      Console.WriteLine("  id {0}, name {1}, icon {2}, location {3}", S(*(ushort**) c), S(*(ushort**) (c + 8)), S(*(ushort**) (c + 16)), S(*(ushort**) (c + 40)));
    // If the lookup failed, the id becomes empty rather than null, so the final lookup still gets
    // a valid string.
    string userId = c == null ? "" : S(*(ushort**) c);
    Module1.FKReleaseContact(contact);
    return userId;
  }

  Module1.FKOpenExceptionTrace(h);
  ushort* url = Buffer();
  // FKCalUrl must come before FKInitApi, because it fetches the frob that FKInitApi trades for a
  // token; without it, sign-in fails with "Invalid frob".
  if (Report("sign-in address", Module1.FKCalUrl(h, url)))
    Console.WriteLine("  " + S(url));
  if (Report("sign-in", Module1.FKInitApi(h)))
    Console.WriteLine("  token " + S(Module1.FKToken(h)));
  string ownerId = PrintContact("owner", Module1.FKGetOwner(h, false));

  // The 64-byte FKUploadLimit holds 64-bit counts at 16 (bandwidth maximum), 24 (used this month),
  // 32 (file size maximum), 40 and 48 (videos used and left), and the pro flag at 56.
  byte* limit = (byte*) Marshal.AllocHGlobal(64);
  if (Report("upload limit", Module1.FKGetUploadLimit(h, (FKUploadLimit*) limit)))
    Console.WriteLine("  bandwidth {0} of {1}, file size max {2}, videos {3} used, {4} left, pro {5}",
      *(long*) (limit + 24), *(long*) (limit + 16), *(long*) (limit + 32), *(long*) (limit + 40), *(long*) (limit + 48), *(bool*) (limit + 56));

  var photos = new List<string>();
  foreach (string path in args)
  {
    ushort* id = Buffer();
    // The title is the file name without its extension, and the new photo id is written into the
    // id buffer.
    if (Report("upload " + path, Module1.FKUploadPhoto(h, W(path), W(System.IO.Path.GetFileNameWithoutExtension(path)), id)))
    {
      photos.Add(S(id));
      Console.WriteLine("  photo id " + S(id));
    }
  }

  // The first upload becomes the album's primary photo; with no uploads, the empty id names no
  // photo, so the album is reported as failed.
  byte* album = (byte*) Module1.FKCreateAlbum(h, W("example album"), W(photos.Count > 0 ? photos[0] : ""));
  if (Report("album", album != null))
  {
    // The album id is at offset 0 and its address at 32.
    Console.WriteLine("  album id {0}, address {1}", S(*(ushort**) album), S(*(ushort**) (album + 32)));
    // The loop starts at 1 because the primary photo is already in the album, and adding a photo
    // twice fails with "Photo already in set".
    for (int i = 1; i < photos.Count; i++)
      Report("  add " + photos[i] + " to the album", Module1.FKAddPhotoToAlbum(h, *(ushort**) album, W(photos[i])));
  }
  Module1.FKReleaseAlbum((flickrAlbum*) album);

  foreach (string photo in photos)
  {
    int width, height, size;
    long time;
    bool favourite;
    ushort* thumb = Buffer(), largeThumb = Buffer(), address = Buffer();
    // Fills the width, height and three addresses; a 2048 x 1536 image reports 1024 x 768.
    if (Report("sizes of " + photo, Module1.FKGetPhotoSizeAndURL(h, &width, &height, thumb, largeThumb, address, W(photo))))
      Console.WriteLine("  {0} x {1}\n  thumbnail {2}\n  large thumbnail {3}\n  address {4}", width, height, S(thumb), S(largeThumb), S(address));
    // Downloads from the thumbnail address filled above, and size receives the byte count.
    byte* data = Module1.FKDownloadThumbnail(h, thumb, &size);
    if (Report("thumbnail", data != null))
      Console.WriteLine("  {0} bytes", size);
    Module1.FKReleaseThumbnail(data);
    Report("comment", Module1.FKAddCommentToPhoto(h, W(photo), W("A comment from the example")));
    Report("favourite", Module1.FKAddPhotoToFavorite(h, W(photo)));
    if (Report("upload time and favourite", Module1.FKGetPhotoUploadTimeAndFavourite(h, &time, &favourite, W(photo))))
      Console.WriteLine("  uploaded {0:u}, favourite {1}", DateTimeOffset.FromUnixTimeSeconds(time), favourite);
    Report("unfavourite", Module1.FKRemovePhotoFromFav(h, W(photo)));
  }

  PrintContact("owner by user id", Module1.FKGetContact(h, W(ownerId)));
  foreach (string photo in photos)
    Report("delete " + photo, Module1.FKDeletePhoto(h, W(photo)));
  // The photo was deleted just above, so this reports a failure with a not-found message.
  Report("comment on a deleted photo", Module1.FKAddCommentToPhoto(h, W(photos.Count > 0 ? photos[0] : ""), W("too late")));
  Module1.FKClearCookie();
  Console.WriteLine("browser cookies cleared");
  Module1.FKCloseExceptionTrace(h);
  // Releasing the current engine leaves Module1.CurrentEngine null, so h must not be used after
  // this.
  Module1.FKRelease(h);

  // Each handler is called directly through its toolkit delegate with a result and no state or
  // error, and its static m_bComplete flag is then printed.
  UploadPhotoCallback photoDone = CPhotoUploadCallBack.AsyncPhotoCompleted;
  photoDone(new Facebook.Schema.photo(), null, null);
  Console.WriteLine("photo upload handler: m_bComplete " + CPhotoUploadCallBack.m_bComplete);
  UploadVideoCallback videoDone = CVideoUploadCallBack.AsyncVideoCompleted;
  videoDone(new Facebook.Schema.video(), null, null);
  Console.WriteLine("video upload handler: m_bComplete " + CVideoUploadCallBack.m_bComplete);
}
