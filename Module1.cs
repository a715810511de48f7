/*
 * Connects native callers to the FlickrNet client. Native code holds an opaque 120-byte engine
 * block made by FKCreate. Each FK entry point casts that block back, clears the previous error
 * message and forwards to a worker method, which reaches Flickr through the Flickr object that a
 * GCHandle stored at offset 60 keeps alive. Strings cross the boundary as null-terminated UTF-16
 * buffers built by String2wstr, and FreeNative or the Release helpers free them. Workers catch
 * every exception, send its full text to the debugger output, record the message on CurrentEngine
 * while tracing is open, and report failure as false or a null pointer. Sign-in runs FKCreate,
 * then FKCalUrl, then FKInitApi, or FKCreate then FKInitAuth with a saved token; FKRelease frees
 * what the engine owns.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml;
using FlickrNet;

internal partial class Module1
{
  [DllImport("win32", CallingConvention = CallingConvention.Cdecl, EntryPoint = "fk_new", ExactSpelling = false, SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* @new(uint p0);

  [DllImport("win32", CallingConvention = CallingConvention.Cdecl, EntryPoint = "fk_delete", ExactSpelling = false, SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void delete(void* p0);

  /// <summary>
  /// Frees memory from AllocateNative, which String2wstr and DownloadThumbnailData use for strings
  /// and download buffers.
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  [DllImport("win32", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FreeNative", ExactSpelling = false, SetLastError = true)]
  public static extern unsafe void FreeNative(void* p0);

  /// <summary>
  /// Receives no destination length, so every caller's buffer must already hold the whole source
  /// string plus its terminator.
  /// </summary>
  [DllImport("win32", CallingConvention = CallingConvention.Cdecl, EntryPoint = "fk_wcscpy", ExactSpelling = false, SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe ushort* wcscpy(ushort* p0, ushort* p1);

  /// <summary>
  /// Sends a null-terminated wide string to an attached debugger. Every catch block in this class
  /// sends the full exception text here before recording the shorter message.
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  [DllImport("win32", CallingConvention = CallingConvention.StdCall, EntryPoint = "OutputDebugStringW", ExactSpelling = false, SetLastError = true)]
  public static extern unsafe void OutputDebugStringW(ushort* p0);

  [DllImport("win32", CallingConvention = CallingConvention.Cdecl, EntryPoint = "AllocateNative", ExactSpelling = false, SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* AllocateNative(uint p0);

  [DllImport("win32", CallingConvention = CallingConvention.Cdecl, EntryPoint = "fk_memset", ExactSpelling = false, SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void* memset(void* p0, int p1, uint p2);

  [SuppressUnmanagedCodeSecurity]
  [DllImport("win32", CallingConvention = CallingConvention.StdCall, EntryPoint = "LeaveCriticalSection", ExactSpelling = false, SetLastError = true)]
  public static extern unsafe void LeaveCriticalSection(_RTL_CRITICAL_SECTION* p0);

  [SuppressUnmanagedCodeSecurity]
  [DllImport("win32", CallingConvention = CallingConvention.StdCall, EntryPoint = "EnterCriticalSection", ExactSpelling = false, SetLastError = true)]
  public static extern unsafe void EnterCriticalSection(_RTL_CRITICAL_SECTION* p0);

  [SuppressUnmanagedCodeSecurity]
  [DllImport("win32", CallingConvention = CallingConvention.StdCall, EntryPoint = "DeleteCriticalSection", ExactSpelling = false, SetLastError = true)]
  public static extern unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

  [DllImport("win32", CallingConvention = CallingConvention.StdCall, EntryPoint = "InitializeCriticalSection", ExactSpelling = false, SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  public static extern unsafe void InitializeCriticalSection(_RTL_CRITICAL_SECTION* p0);

  /// <summary>
  /// Used only by ClearCookies. That caller ignores the integer result.
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  [DllImport("win32", CallingConvention = CallingConvention.StdCall, EntryPoint = "InternetSetOptionW", ExactSpelling = false, SetLastError = true)]
  public static extern unsafe int InternetSetOptionW(void* p0, uint p1, void* p2, uint p3);

  /// <summary>
  /// Treats the CSocialCritSec block as a Windows critical section. This must run once before any
  /// Enter or Leave on that block, and it returns the same pointer it was given.
  /// </summary>
  internal static unsafe CSocialCritSec* InitializeSocialLock(CSocialCritSec* lockObject)
  {
    InitializeCriticalSection((_RTL_CRITICAL_SECTION*) lockObject);
    return lockObject;
  }

  /// <summary>
  /// Call only after the last Leave, when no thread owns the lock or waits on it. Entering the lock
  /// after this call is not valid.
  /// </summary>
  internal static unsafe void DeleteSocialLock(CSocialCritSec* lockObject)
  {
    DeleteCriticalSection((_RTL_CRITICAL_SECTION*) lockObject);
  }

  /// <summary>
  /// Blocks until the calling thread owns the lock. A thread that already owns it can enter again,
  /// but each Enter needs a matching Leave.
  /// </summary>
  internal static unsafe void EnterSocialLock(CSocialCritSec* lockObject)
  {
    EnterCriticalSection((_RTL_CRITICAL_SECTION*) lockObject);
  }

  internal static unsafe void LeaveSocialLock(CSocialCritSec* lockObject)
  {
    LeaveCriticalSection((_RTL_CRITICAL_SECTION*) lockObject);
  }

  /// <summary>
  /// Stores the lock pointer in the first pointer slot of autoLock before entering. LeaveAutoLock
  /// can then find the lock from autoLock alone, so autoLock must stay valid and unchanged until
  /// that call.
  /// </summary>
  internal static unsafe CSocialAutoLock* EnterAutoLock(CSocialAutoLock* autoLock, CSocialCritSec* plock)
  {
    *(CSocialCritSec**) autoLock = plock;
    EnterSocialLock(*(CSocialCritSec**) autoLock);
    return autoLock;
  }

  internal static unsafe void LeaveAutoLock(CSocialAutoLock* autoLock)
  {
    LeaveSocialLock(*(CSocialCritSec**) autoLock);
  }

  /// <summary>
  /// Copies a managed string into a new null-terminated UTF-16 buffer from AllocateNative, which
  /// the receiver must free with FreeNative. A null input returns a null pointer.
  /// </summary>
  internal static unsafe ushort* String2wstr(string strSrc)
  {
    if (strSrc == null)
      return (ushort*) 0;
    // The count includes the terminator. For "abc", charCount is 4 and byteCount is 8. Counts up
    // to int.MaxValue doubled still fit in a uint.
    uint charCount = (uint) (strSrc.Length + 1);
    uint byteCount = charCount <= int.MaxValue ? charCount * 2U : uint.MaxValue;
    ushort* wstr = (ushort*) AllocateNative(byteCount);
    int index = 0;
    while (index < strSrc.Length)
    {
      // Copies UTF-16 code units one by one, so surrogate pairs pass through unchanged.
      wstr[index] = strSrc[index];
      ++index;
    }
    wstr[index] = 0;
    return wstr;
  }

  /// <summary>
  /// Parses xml into a new document and namespace manager, returned through the ref parameters, and
  /// selects the root's direct children named nodeName. Pass the same manager to DeserializeData
  /// when reading those children.
  /// </summary>
  internal static XmlNodeList GetDataListFromXml(
    ref XmlDocument doc,
    ref XmlNamespaceManager nsmgr,
    string xml,
    string nodeName)
  {
    doc = new XmlDocument();
    // With no resolver, the load does not fetch external DTDs or entities.
    doc.XmlResolver = null;
    doc.LoadXml(xml);
    XmlNode node = doc.DocumentElement;
    nsmgr = new XmlNamespaceManager(doc.NameTable);
    // Binds the prefix ns to the root element's namespace, so "ns:photo" also matches elements
    // that sit in a default namespace.
    nsmgr.AddNamespace("ns", node.NamespaceURI);
    return node.SelectNodes(string.Format("ns:{0}", nodeName), nsmgr);
  }

  /// <summary>
  /// Returns the inner text of node's first child named nodeName, resolved through the ns prefix in
  /// nsmgr. When no child matches, or the lookup throws, it returns an empty string; a throw is
  /// also written to the debugger output.
  /// </summary>
  internal static unsafe string DeserializeData(
    XmlNode node,
    XmlNamespaceManager nsmgr,
    string nodeName)
  {
    string strSrc = (string) null;
    string value = "";
    try
    {
      string xpath = string.Format("ns:{0}", nodeName);
      XmlNode xmlNode = node.SelectSingleNode(xpath, nsmgr);
      if (xmlNode != null)
        value = xmlNode.InnerText;
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        // Concatenating null with a string yields that string, so only the exception text is sent.
        strSrc += exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
    }
    return value;
  }

  /// <summary>
  /// Returns the token string stored at offset 76 by InitializeAuth or AuthenticateFlickrSession.
  /// The engine keeps ownership and FKRelease frees it, so callers must not free it. It is null
  /// before sign-in.
  /// </summary>
  internal static unsafe ushort* GetAuthToken(flickrEngine* engine)
  {
    return *(ushort**) ((byte*) engine + 76);
  }

  /// <summary>
  /// Returns the Source URL of a size whose label contains "small", in any case. It returns an
  /// empty string for null arguments, when no label matches, or when the request fails; a failure
  /// also records the message on CurrentEngine.
  /// </summary>
  internal static unsafe string GetBestThumbUrl(Flickr flickr, string photoid)
  {
    string thumbUrl = string.Empty;
    if (flickr == null || photoid == null)
      return thumbUrl;
    try
    {
      Sizes sizes = flickr.PhotosGetSizes(photoid);
      Size smallSize = null;
      foreach (Size size in sizes.SizeCollection)
      {
        // There is no break, so when several labels contain "small", the last one in the
        // collection wins.
        if (size.Label.ToLower().Contains("small"))
          smallSize = size;
      }
      if (smallSize != null)
        thumbUrl = smallSize.Source;
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        string strSrc = exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      thumbUrl = string.Empty;
    }
    return thumbUrl;
  }

  /// <summary>
  /// Returns true for every photo id.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool IsPhotoSizeExcluded(string photoId)
  {
    return true;
  }

  /// <summary>
  /// Swaps the frob stored at offset 88 for a token. CalculateUrl must have stored that frob first,
  /// and the user must have approved the URL it returned. On success the token goes to offset 76
  /// and the user id to offset 96.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool AuthenticateFlickrSession(flickrEngine* engine)
  {
    string strSrc = (string) null;
    bool flag = true;
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      Auth auth = flickr.AuthGetToken(new string(*(char**) ((byte*) engine + 88)));
      // Later calls made through this Flickr instance carry this token.
      flickr.ApiToken = auth.Token;
      *(ushort**) ((byte*) engine + 76) = String2wstr(auth.Token);
      *(ushort**) ((byte*) engine + 96) = String2wstr(auth.User.UserId);
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      flag = false;
    }
    return flag;
  }

  /// <summary>
  /// Fills the caller's FKUploadLimit from the account upload status. Offsets 16 to 48 take 64-bit
  /// values and offset 56 takes the pro flag. Offsets below 16 are not written. Returns false if
  /// the request throws, and fields written before the throw keep their new values.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool FillUploadLimit(flickrEngine* engine, FKUploadLimit* pStatus)
  {
    string strSrc = (string) null;
    bool flag = true;
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      UserStatus userStatus = flickr.PeopleGetUploadStatus();
      *(long*) ((byte*) pStatus + 16) = (long) userStatus.BandwidthMax;
      *(long*) ((byte*) pStatus + 24) = (long) userStatus.BandwidthUsed;
      *(long*) ((byte*) pStatus + 32) = (long) userStatus.FilesizeMax;
      *(long*) ((byte*) pStatus + 40) = (long) userStatus.UploadedVideo;
      *(long*) ((byte*) pStatus + 48) = (long) userStatus.RemainingVideos;
      *(bool*) ((byte*) pStatus + 56) = userStatus.IsPro;
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      flag = false;
    }
    return flag;
  }

  /// <summary>
  /// Allocates a zeroed 48-byte contact and fills it from the user's profile: user id at 0, user
  /// name at 8, icon URL at 16, location at 40. The receiver frees it with FKReleaseContact. On any
  /// failure the partly filled contact is released and null is returned.
  /// </summary>
  internal static unsafe FKContact* FetchContactInfo(flickrEngine* engine, ushort* userId)
  {
    string strSrc = (string) null;
    FKContact* ptr = (FKContact*) @new(48U);
    // Zeroing first means ReleaseContact finds only null slots for fields not yet set if the
    // profile request throws.
    memset((void*) ptr, 0, 48U);
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      Person person = flickr.PeopleGetInfo(new string((char*) userId));
      *(ushort**) ((byte*) ptr + 16) = String2wstr(person.BuddyIconUrl.AbsoluteUri);
      *(ushort**) ((byte*) ptr + 40) = String2wstr(person.Location);
      *(ushort**) ((byte*) ptr + 8) = String2wstr(person.UserName);
      *(ushort**) ptr = String2wstr(person.UserId);
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      ReleaseContact(ptr);
      ptr = (FKContact*) 0;
    }
    return ptr;
  }

  /// <summary>
  /// Frees the GCHandle at offset 60 and clears the slot, so a second call returns early. The
  /// Flickr object can then be collected.
  /// </summary>
  internal static unsafe void ReleaseFlickrHandle(flickrEngine* engine)
  {
    if (*(void**) ((byte*) engine + 60) == null)
      return;
    GCHandle gcHandle = (GCHandle) new IntPtr(*(void**) ((byte*) engine + 60));
    gcHandle.Free();
    *(void**) ((byte*) engine + 60) = null;
  }

  /// <summary>
  /// Looks up the photo's sizes and writes three URLs into caller buffers plus the width and height
  /// of the main size. Returns false for a null id or on any exception. GetFlickrFromHandle runs
  /// outside the try block, so only errors inside it are caught and recorded. After a throw, the
  /// outputs may be only partly written.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool GetPhotoSizesAndUrls(
    flickrEngine* engine,
    ushort* pszPhotoID,
    int* szWidth,
    int* szHeight,
    ushort* pszThumbURL,
    ushort* pszLargeThumbURL,
    ushort* pszURL)
  {
    if (pszPhotoID == null)
      return false;
    Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
    ushort* thumbUrl = (ushort*) 0;
    ushort* largeThumbUrl = (ushort*) 0;
    ushort* url = (ushort*) 0;
    string strSrc = (string) null;
    try
    {
      Sizes sizes = flickr.PhotosGetSizes(new string((char*) pszPhotoID));
      Size thumbnail = null;
      Size small = null;
      Size medium = null;
      Size large = null;
      Size original = null;
      Size[] sizeCollection = sizes.SizeCollection;
      int index = 0;
      // Sorts each size by the first of Thumbnail, Small, Medium, Large or Original its label
      // contains, checked in that order and matching case. A later size in the same bucket
      // replaces an earlier one.
      while (index < sizeCollection.Length)
      {
        Size size = sizeCollection[index];
        if (size.Label.Contains("Thumbnail"))
          thumbnail = size;
        else if (size.Label.Contains("Small"))
          small = size;
        else if (size.Label.Contains("Medium"))
          medium = size;
        else if (size.Label.Contains("Large"))
          large = size;
        else if (size.Label.Contains("Original"))
          original = size;
        ++index;
      }
      // The main URL prefers Original, then Large, Medium, Small, Thumbnail. IsPhotoSizeExcluded
      // returns true, so the Original branch is not taken. With Thumbnail, Small and Medium
      // present, the main URL and dimensions come from Medium. With no size at all, width and
      // height are 0 and the main URL is empty.
      if (original != null && !IsPhotoSizeExcluded(new string((char*) pszPhotoID)))
      {
        *szWidth = original.Width;
        *szHeight = original.Height;
        url = String2wstr(original.Source);
      }
      else if (large != null)
      {
        *szWidth = large.Width;
        *szHeight = large.Height;
        url = String2wstr(large.Source);
      }
      else if (medium != null)
      {
        *szWidth = medium.Width;
        *szHeight = medium.Height;
        url = String2wstr(medium.Source);
      }
      else if (small != null)
      {
        *szWidth = small.Width;
        *szHeight = small.Height;
        url = String2wstr(small.Source);
      }
      else if (thumbnail != null)
      {
        *szWidth = thumbnail.Width;
        *szHeight = thumbnail.Height;
        url = String2wstr(thumbnail.Source);
      }
      else
      {
        *szHeight = 0;
        *szWidth = 0;
        url = (ushort*) 0;
      }
      // The thumbnail URL prefers Small, then Thumbnail, Medium, Large, Original. In the example
      // above it is the Small source.
      if (small != null)
        thumbUrl = String2wstr(small.Source);
      else if (thumbnail != null)
        thumbUrl = String2wstr(thumbnail.Source);
      else if (medium != null)
        thumbUrl = String2wstr(medium.Source);
      else if (large != null)
        thumbUrl = String2wstr(large.Source);
      else if (original != null)
        thumbUrl = String2wstr(original.Source);
      else
        thumbUrl = (ushort*) 0;
      // The large-thumbnail URL prefers Medium, then Small, Large, Original, Thumbnail.
      if (medium != null)
        largeThumbUrl = String2wstr(medium.Source);
      else if (small != null)
        largeThumbUrl = String2wstr(small.Source);
      else if (large != null)
        largeThumbUrl = String2wstr(large.Source);
      else if (original != null)
        largeThumbUrl = String2wstr(original.Source);
      else if (thumbnail != null)
        largeThumbUrl = String2wstr(thumbnail.Source);
      else
        largeThumbUrl = (ushort*) 0;
      // Each chosen URL is copied into its caller buffer and its temporary native copy is freed at
      // once. A missing URL leaves an empty string through a zero first character.
      if (thumbUrl != null)
      {
        wcscpy(pszThumbURL, thumbUrl);
        FreeNative((void*) thumbUrl);
        thumbUrl = (ushort*) 0;
      }
      else
        *pszThumbURL = 0;
      if (largeThumbUrl != null)
      {
        wcscpy(pszLargeThumbURL, largeThumbUrl);
        FreeNative((void*) largeThumbUrl);
        largeThumbUrl = (ushort*) 0;
      }
      else
        *pszLargeThumbURL = 0;
      if (url != null)
      {
        wcscpy(pszURL, url);
        FreeNative((void*) url);
        url = (ushort*) 0;
      }
      else
        *pszURL = 0;
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      return false;
    }
    return true;
  }

  /// <summary>
  /// Creates a photoset with the given title and primary photo. It returns a zeroed 40-byte album
  /// holding the set id at 0 and its URL at 32, which the receiver frees with FKReleaseAlbum. On
  /// failure the album is released and null is returned.
  /// </summary>
  internal static unsafe flickrAlbum* CreateAlbumHandle(
    flickrEngine* engine,
    ushort* szTitle,
    ushort* primaryPhotoID)
  {
    string strSrc = (string) null;
    flickrAlbum* album = (flickrAlbum*) @new(40U);
    memset((void*) album, 0, 40U);
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      Photoset photoset = flickr.PhotosetsCreate(new string((char*) szTitle), new string((char*) primaryPhotoID));
      *(ushort**) album = String2wstr(photoset.PhotosetId);
      *(ushort**) ((byte*) album + 32) = String2wstr(photoset.Url);
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      ReleaseAlbum(album);
      album = (flickrAlbum*) 0;
    }
    return album;
  }

  /// <summary>
  /// Writes the dimensions of the size whose label is exactly "Large". If no label matches, width
  /// and height keep whatever the caller put in them and the result is still true. Returns false
  /// only when the request throws.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool GetLargeSizeDimensions(flickrEngine* engine, int* width, int* height, ushort* photoId)
  {
    string strSrc = (string) null;
    bool flag = true;
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      Sizes sizes = flickr.PhotosGetSizes(new string((char*) photoId));
      Size[] sizeCollection = sizes.SizeCollection;
      int index = 0;
      while (index < sizeCollection.Length)
      {
        Size size = sizeCollection[index];
        // The comparison is exact and case-sensitive, and if several sizes match, the last one
        // wins.
        if (size.Label == "Large")
        {
          *width = size.Width;
          *height = size.Height;
        }
        ++index;
      }
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      flag = false;
    }
    return flag;
  }

  /// <summary>
  /// Returns the library's own result for the removal, or false if it throws.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool RemoveFavorite(flickrEngine* engine, ushort* photoID)
  {
    string strSrc = (string) null;
    bool flag = true;
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      flag = flickr.FavoritesRemove(new string((char*) photoID));
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      flag = false;
    }
    return flag;
  }

  /// <summary>
  /// Returns the library's own result for the add, or false if it throws.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool AddFavorite(flickrEngine* engine, ushort* photoID)
  {
    string strSrc = (string) null;
    bool flag = true;
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      flag = flickr.FavoritesAdd(new string((char*) photoID));
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      flag = false;
    }
    return flag;
  }

  /// <summary>
  /// Returns true whenever the call does not throw. Any value the add call returns is discarded.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool AddPhotoComment(flickrEngine* engine, ushort* photoID, ushort* commentText)
  {
    string strSrc = (string) null;
    bool flag = true;
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      flickr.PhotosCommentsAddComment(new string((char*) photoID), new string((char*) commentText));
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      flag = false;
    }
    return flag;
  }

  /// <summary>
  /// Returns true whenever the delete call does not throw.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool DeletePhotoComment(flickrEngine* engine, ushort* commentID)
  {
    string strSrc = (string) null;
    bool flag = true;
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      flickr.PhotosCommentsDeleteComment(new string((char*) commentID));
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      flag = false;
    }
    return flag;
  }

  /// <summary>
  /// Downloads szUrl into a new native buffer of exactly the response length and writes that length
  /// to szSize. The receiver frees the buffer with FKReleaseThumbnail. On failure it returns null
  /// and szSize stays 0, because the size is written only after the copy completes.
  /// </summary>
  internal static unsafe byte* DownloadThumbnailData(flickrEngine* engine, ushort* szUrl, int* szSize)
  {
    byte* buffer = (byte*) 0;
    string strSrc = (string) null;
    *szSize = 0;
    try
    {
      using WebClient webClient = new WebClient();
      byte[] data = webClient.DownloadData(new string((char*) szUrl));
      buffer = (byte*) AllocateNative((uint) data.Length);
      int count = 0;
      while (count < data.Length)
      {
        buffer[count] = data[count];
        ++count;
      }
      *szSize = count;
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      // Frees a buffer that was allocated before a later failure, so a failed call hands nothing
      // back to free.
      if (buffer != null)
        FreeNative((void*) buffer);
      buffer = (byte*) 0;
    }
    return buffer;
  }

  /// <summary>
  /// Saves the resource at szUrl to szLocalPath, overwriting any file there. Returns false if the
  /// download or the write throws.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool DownloadFileToPath(flickrEngine* engine, ushort* szUrl, ushort* szLocalPath)
  {
    string strSrc = (string) null;
    bool flag = true;
    try
    {
      using WebClient webClient = new WebClient();
      webClient.DownloadFile(new string((char*) szUrl), new string((char*) szLocalPath));
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      flag = false;
    }
    return flag;
  }

  /// <summary>
  /// Returns true whenever adding the photo to the set does not throw.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool AddPhotoToAlbum(flickrEngine* engine, ushort* szAlbumID, ushort* photoID)
  {
    string strSrc = (string) null;
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      flickr.PhotosetsAddPhoto(new string((char*) szAlbumID), new string((char*) photoID));
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      return false;
    }
    return true;
  }

  /// <summary>
  /// Uploads the local file with the given title and copies the new photo id into szPhotoID. That
  /// buffer must hold the full id plus its terminator. The two string arguments after the title are
  /// passed as null, followed by the flags true, false, false.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool UploadPhotoFile(
    flickrEngine* engine,
    ushort* szLocalPath,
    ushort* szTitle,
    ushort* szPhotoID)
  {
    string strSrc = (string) null;
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      string photoId = flickr.UploadPicture(new string((char*) szLocalPath), new string((char*) szTitle), (string) null, (string) null, true, false, false);
      ushort* wstr = String2wstr(photoId);
      wcscpy(szPhotoID, wstr);
      if (wstr != null)
        FreeNative((void*) wstr);
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      return false;
    }
    return true;
  }

  /// <summary>
  /// Returns true without reading any argument.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool AlwaysTrue(
    flickrEngine* engine,
    ushort* arg1,
    ushort* arg2,
    ushort* arg3)
  {
    return true;
  }

  /// <summary>
  /// Points at the engine most recently created by FKCreate, or null once it is released. The catch
  /// blocks record errors here, not on the engine passed to the method that failed.
  /// </summary>
  internal static unsafe flickrEngine* CurrentEngine = (flickrEngine*) 0;

  /// <summary>
  /// Takes ownership of message. When engine is null or its trace flag at offset 112 is 0, the
  /// message is freed at once and dropped. Otherwise any older message at offset 104 is freed and
  /// replaced. Passing null therefore clears the stored message, which each FK entry point does
  /// before its call.
  /// </summary>
  internal static unsafe void SetEngineException(flickrEngine* engine, ushort* message)
  {
    if (engine == null || *(int*) ((byte*) engine + 112) == 0)
    {
      if (message != null)
        FreeNative((void*) message);
      return;
    }
    if (*(void**) ((byte*) engine + 104) != null)
      FreeNative(*(void**) ((byte*) engine + 104));
    *(ushort**) ((byte*) engine + 104) = message;
  }

  /// <summary>
  /// Sets the flag that lets SetEngineException keep messages. Until then every message is
  /// discarded.
  /// </summary>
  internal static unsafe void OpenExceptionTrace(flickrEngine* engine)
  {
    *(int*) ((byte*) engine + 112) = 1;
  }

  /// <summary>
  /// Frees any stored message, clears its slot and turns tracing off. FKRelease calls this too, so
  /// nothing is left at offset 104 when the engine is deleted.
  /// </summary>
  internal static unsafe void CloseExceptionTrace(flickrEngine* engine)
  {
    if (*(void**) ((byte*) engine + 104) != null)
      FreeNative(*(void**) ((byte*) engine + 104));
    *(void**) ((byte*) engine + 104) = null;
    *(int*) ((byte*) engine + 112) = 0;
  }

  /// <summary>
  /// Returns the stored message without transferring ownership. The pointer stays valid only until
  /// the next SetEngineException or CloseExceptionTrace on this engine.
  /// </summary>
  internal static unsafe ushort* GetLastException(flickrEngine* engine)
  {
    return *(ushort**) ((byte*) engine + 104);
  }

  /// <summary>
  /// Passes option 42 with no internet handle and no buffer, and ignores the result.
  /// </summary>
  internal static unsafe void ClearCookies()
  {
    InternetSetOptionW((void*) 0, 42U, (void*) 0, 0U);
  }

  /// <summary>
  /// Requests a new frob, stores it at offset 88 after freeing any earlier one, and copies the
  /// sign-in URL for that frob into the caller's buffer at AuthLevel.Delete. The buffer must fit
  /// the whole URL. AuthenticateFlickrSession later reads this frob.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool CalculateUrl(flickrEngine* engine, ushort* url)
  {
    string strSrc = (string) null;
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      string frob = flickr.AuthGetFrob();
      if (*(void**) ((byte*) engine + 88) != null)
        FreeNative(*(void**) ((byte*) engine + 88));
      *(ushort**) ((byte*) engine + 88) = String2wstr(frob);
      ushort* wstr = String2wstr(flickr.AuthCalcUrl(frob, AuthLevel.Delete));
      wcscpy(url, wstr);
      FreeNative((void*) wstr);
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      return false;
    }
    return true;
  }

  /// <summary>
  /// Validates a saved token with Flickr and installs it as the instance's ApiToken. The token goes
  /// to offset 76 and the user id to offset 96. Returns false if the check throws.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool InitializeAuth(flickrEngine* engine, ushort* token)
  {
    string strSrc = (string) null;
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      Auth auth = flickr.AuthCheckToken(new string((char*) token));
      flickr.ApiToken = auth.Token;
      *(ushort**) ((byte*) engine + 76) = String2wstr(auth.Token);
      *(ushort**) ((byte*) engine + 96) = String2wstr(auth.User.UserId);
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      return false;
    }
    return true;
  }

  /// <summary>
  /// Returns the signed-in user's contact, which FKReleaseContact frees. The user id at offset 96
  /// is refreshed by checking the stored token when bForce is set or no id is cached; otherwise the
  /// cached id is used without a request. A failed refresh returns null.
  /// </summary>
  internal static unsafe FKContact* GetOwnerContact(flickrEngine* engine, [MarshalAs(UnmanagedType.U1)] bool bForce)
  {
    string strSrc = (string) null;
    try
    {
      if (bForce || *(void**) ((byte*) engine + 96) == null)
      {
        Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
        Auth auth = flickr.AuthCheckToken(new string((char*) GetAuthToken(engine)));
        if (*(void**) ((byte*) engine + 96) != null)
          FreeNative(*(void**) ((byte*) engine + 96));
        *(ushort**) ((byte*) engine + 96) = String2wstr(auth.User.UserId);
      }
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      return (FKContact*) 0;
    }
    // Runs outside the try block; FetchContactInfo catches its own failures and returns null for
    // them.
    return FetchContactInfo(engine, *(ushort**) ((byte*) engine + 96));
  }

  /// <summary>
  /// Returns true whenever the delete request does not throw.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool DeletePhoto(flickrEngine* engine, ushort* photoId)
  {
    string strSrc = (string) null;
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      flickr.PhotosDelete(new string((char*) photoId));
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      return false;
    }
    return true;
  }

  /// <summary>
  /// Writes the photo's upload time as Unix seconds and its favourite flag for the signed-in user.
  /// DateTimeOffset reads a DateTime whose Kind is not Utc with the local offset. Returns false if
  /// the request throws.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool GetPhotoUploadTimeAndFavorite(
    flickrEngine* engine,
    long* time,
    bool* favourite,
    ushort* photoId)
  {
    string strSrc = (string) null;
    try
    {
      Flickr flickr = GetFlickrFromHandle(*(void**) ((byte*) engine + 60));
      PhotoInfo info = flickr.PhotosGetInfo(new string((char*) photoId));
      *time = new DateTimeOffset(info.DateUploaded).ToUnixTimeSeconds();
      *favourite = info.IsFavorite;
    }
    catch (Exception ex)
    {
      Exception exception = ex;
      if (exception != null)
      {
        strSrc = strSrc + exception.ToString();
        ushort* wstr = String2wstr(strSrc);
        if (wstr != null)
        {
          OutputDebugStringW(wstr);
          FreeNative((void*) wstr);
        }
      }
      if (exception != null)
        SetEngineException(CurrentEngine, String2wstr(exception.Message));
      return false;
    }
    return true;
  }

  /// <summary>
  /// Allocates and zeroes the engine so every owned pointer and the trace flag start empty. It
  /// stores a GCHandle to a new Flickr client built from the key and secret at offset 60 and
  /// returns the block as an opaque handle for every other FK call.
  /// </summary>
  internal static unsafe void* FKCreate(ushort* apiKey, ushort* secret)
  {
    flickrEngine* engine = (flickrEngine*) @new(120U);
    memset((void*) engine, 0, 120U);
    Flickr flickr = new Flickr(new string((char*) apiKey), new string((char*) secret));
    *(void**) ((byte*) engine + 60) = GCHandle.ToIntPtr(GCHandle.Alloc(flickr)).ToPointer();
    // Overwrites any earlier value, so only the newest engine receives recorded errors.
    CurrentEngine = engine;
    return (void*) engine;
  }

  /// <summary>
  /// Tears down an engine made by FKCreate. It frees the GCHandle, the traced message, the token,
  /// the frob and the user id, then deletes the block. A null handle is ignored, and the handle
  /// must not be used afterwards.
  /// </summary>
  internal static unsafe void FKRelease(void* hFlickr)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    if (engine == null)
      return;
    ReleaseFlickrHandle(engine);
    CloseExceptionTrace(engine);
    if (*(void**) ((byte*) engine + 76) != null)
      FreeNative(*(void**) ((byte*) engine + 76));
    if (*(void**) ((byte*) engine + 88) != null)
      FreeNative(*(void**) ((byte*) engine + 88));
    if (*(void**) ((byte*) engine + 96) != null)
      FreeNative(*(void**) ((byte*) engine + 96));
    // Clears the global only when it points at this engine, so releasing an older engine leaves
    // the newest one in place.
    if (CurrentEngine == engine)
      CurrentEngine = (flickrEngine*) 0;
    delete((void*) engine);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool FKInitAuth(void* hFlickr, ushort* authToken)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    // Clears the previous call's message before forwarding. This has effect only while tracing is
    // open. The same pattern runs in each forwarding entry point below.
    SetEngineException(engine, (ushort*) 0);
    return InitializeAuth(engine, authToken);
  }

  internal static unsafe flickrAlbum* FKCreateAlbum(
    void* hFlickr,
    ushort* szTitle,
    ushort* primaryPhotoID)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return CreateAlbumHandle(engine, szTitle, primaryPhotoID);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool FKAddPhotoToAlbum(
    void* hFlickr,
    ushort* albumID,
    ushort* photoID)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return AddPhotoToAlbum(engine, albumID, photoID);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool FKUploadPhoto(
    void* hFlickr,
    ushort* szLocalPath,
    ushort* szTitle,
    ushort* photoID)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return UploadPhotoFile(engine, szLocalPath, szTitle, photoID);
  }

  internal static unsafe byte* FKDownloadThumbnail(void* hFlickr, ushort* szUrl, int* szSize)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return DownloadThumbnailData(engine, szUrl, szSize);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool FKDeletePhoto(void* hFlickr, ushort* lpszPhotoID)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return DeletePhoto(engine, lpszPhotoID);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool FKCalUrl(void* hFlickr, ushort* url)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return CalculateUrl(engine, url);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool FKInitApi(void* hFlickr)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return AuthenticateFlickrSession(engine);
  }

  /// <summary>
  /// This is the only forwarding entry point that checks for a null handle before use.
  /// </summary>
  internal static unsafe FKContact* FKGetOwner(void* hFlickr, [MarshalAs(UnmanagedType.U1)] bool bForce)
  {
    if (hFlickr == null)
      return (FKContact*) 0;
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return GetOwnerContact(engine, bForce);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool FKGetPhotoSizeAndURL(
    void* hFlickr,
    int* width,
    int* height,
    ushort* pszThumbURL,
    ushort* pszLargeThumbURL,
    ushort* pszURL,
    ushort* szPhotoID)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return GetPhotoSizesAndUrls(engine, szPhotoID, width, height, pszThumbURL, pszLargeThumbURL, pszURL);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool FKGetPhotoUploadTimeAndFavourite(
    void* hFlickr,
    long* timeUpload,
    bool* bIsFavourite,
    ushort* szPhotoID)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return GetPhotoUploadTimeAndFavorite(engine, timeUpload, bIsFavourite, szPhotoID);
  }

  /// <summary>
  /// Returns the engine-owned token pointer, which the caller must not free.
  /// </summary>
  internal static unsafe ushort* FKToken(void* hFlickr)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return GetAuthToken(engine);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool FKGetUploadLimit(void* hFlickr, FKUploadLimit* status)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return FillUploadLimit(engine, status);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool FKAddCommentToPhoto(void* hFlickr, ushort* photoID, ushort* str)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return AddPhotoComment(engine, photoID, str);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool FKAddPhotoToFavorite(void* hFlickr, ushort* photoID)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return AddFavorite(engine, photoID);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool FKRemovePhotoFromFav(void* hFlickr, ushort* photoID)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return RemoveFavorite(engine, photoID);
  }

  internal static unsafe void FKReleaseAlbum(flickrAlbum* album)
  {
    ReleaseAlbum(album);
  }

  internal static unsafe void FKReleaseContact(FKContact* contact)
  {
    ReleaseContact(contact);
  }

  /// <summary>
  /// Frees a buffer from FKDownloadThumbnail. A null pointer is ignored.
  /// </summary>
  internal static unsafe void FKReleaseThumbnail(byte* pThumbBuf)
  {
    if (pThumbBuf != null)
      FreeNative((void*) pThumbBuf);
  }

  internal static unsafe FKContact* FKGetContact(void* hFlickr, ushort* userId)
  {
    flickrEngine* engine = (flickrEngine*) hFlickr;
    SetEngineException(engine, (ushort*) 0);
    return FetchContactInfo(engine, userId);
  }

  /// <summary>
  /// Call this before the operations whose failure messages should be kept for FKGetException.
  /// </summary>
  internal static unsafe void FKOpenExceptionTrace(void* hFlickr)
  {
    OpenExceptionTrace((flickrEngine*) hFlickr);
  }

  internal static unsafe void FKCloseExceptionTrace(void* hFlickr)
  {
    CloseExceptionTrace((flickrEngine*) hFlickr);
  }

  internal static unsafe ushort* FKGetException(void* hFlickr)
  {
    return GetLastException((flickrEngine*) hFlickr);
  }

  internal static void FKClearCookie()
  {
    ClearCookies();
  }

  /// <summary>
  /// Turns the stored handle value back into the Flickr client. It returns null for a null handle,
  /// for example after ReleaseFlickrHandle.
  /// </summary>
  internal static unsafe Flickr GetFlickrFromHandle(void* pHandle)
  {
    Flickr target = (Flickr) null;
    if (pHandle != null)
      target = (Flickr) ((GCHandle) new IntPtr(pHandle)).Target;
    return target;
  }

  /// <summary>
  /// Frees each non-null string slot at offsets 0, 8, 16, 24 and 40, nulling each slot after the
  /// check, then deletes the contact block itself. A null pointer is ignored.
  /// </summary>
  internal static unsafe void ReleaseContact(FKContact* pContact)
  {
    if (pContact == null)
      return;
    if (*(void**) pContact != null)
      delete(*(void**) pContact);
    *(void**) pContact = null;
    if (*(void**) ((byte*) pContact + 8) != null)
      delete(*(void**) ((byte*) pContact + 8));
    *(void**) ((byte*) pContact + 8) = null;
    if (*(void**) ((byte*) pContact + 16) != null)
      delete(*(void**) ((byte*) pContact + 16));
    *(void**) ((byte*) pContact + 16) = null;
    if (*(void**) ((byte*) pContact + 24) != null)
      delete(*(void**) ((byte*) pContact + 24));
    *(void**) ((byte*) pContact + 24) = null;
    if (*(void**) ((byte*) pContact + 40) != null)
      delete(*(void**) ((byte*) pContact + 40));
    *(void**) ((byte*) pContact + 40) = null;
    delete((void*) pContact);
  }

  /// <summary>
  /// Frees each non-null pointer slot at offsets 0, 8, 16, 24 and 32 before deleting the album
  /// block. Slots that CreateAlbumHandle never set stay null because it zeroes the block.
  /// </summary>
  internal static unsafe void ReleaseAlbum(flickrAlbum* pAlbum)
  {
    if (pAlbum == null)
      return;
    if (*(void**) pAlbum != null)
      delete(*(void**) pAlbum);
    *(void**) pAlbum = null;
    if (*(void**) ((byte*) pAlbum + 8) != null)
      delete(*(void**) ((byte*) pAlbum + 8));
    *(void**) ((byte*) pAlbum + 8) = null;
    if (*(void**) ((byte*) pAlbum + 16) != null)
      delete(*(void**) ((byte*) pAlbum + 16));
    *(void**) ((byte*) pAlbum + 16) = null;
    if (*(void**) ((byte*) pAlbum + 24) != null)
      delete(*(void**) ((byte*) pAlbum + 24));
    *(void**) ((byte*) pAlbum + 24) = null;
    if (*(void**) ((byte*) pAlbum + 32) != null)
      delete(*(void**) ((byte*) pAlbum + 32));
    *(void**) ((byte*) pAlbum + 32) = null;
    delete((void*) pAlbum);
  }

  /// <summary>
  /// Frees non-null pointer slots at offsets 0, 4 and 8, clearing each one, and then deletes the
  /// block. A null pointer is ignored.
  /// </summary>
  internal static unsafe void ReleasePhotoBriefInfo(flickrPhotoBriefInfo* pPhotoBriefInfo)
  {
    if (pPhotoBriefInfo == null)
      return;
    if (*(void**) pPhotoBriefInfo != null)
      delete(*(void**) pPhotoBriefInfo);
    *(void**) pPhotoBriefInfo = null;
    if (*(void**) ((byte*) pPhotoBriefInfo + 4) != null)
      delete(*(void**) ((byte*) pPhotoBriefInfo + 4));
    *(void**) ((byte*) pPhotoBriefInfo + 4) = null;
    if (*(void**) ((byte*) pPhotoBriefInfo + 8) != null)
      delete(*(void**) ((byte*) pPhotoBriefInfo + 8));
    *(void**) ((byte*) pPhotoBriefInfo + 8) = null;
    delete((void*) pPhotoBriefInfo);
  }

  /// <summary>
  /// Frees non-null pointer slots at offsets 32, 4, 24, 20, 8 and 0, in that order, and then
  /// deletes the block. A null pointer is ignored.
  /// </summary>
  internal static unsafe void ReleasePhoto(flickrPhoto* pPhoto)
  {
    if (pPhoto == null)
      return;
    if (*(void**) ((byte*) pPhoto + 32) != null)
      delete(*(void**) ((byte*) pPhoto + 32));
    *(void**) ((byte*) pPhoto + 32) = null;
    if (*(void**) ((byte*) pPhoto + 4) != null)
      delete(*(void**) ((byte*) pPhoto + 4));
    *(void**) ((byte*) pPhoto + 4) = null;
    if (*(void**) ((byte*) pPhoto + 24) != null)
      delete(*(void**) ((byte*) pPhoto + 24));
    *(void**) ((byte*) pPhoto + 24) = null;
    if (*(void**) ((byte*) pPhoto + 20) != null)
      delete(*(void**) ((byte*) pPhoto + 20));
    *(void**) ((byte*) pPhoto + 20) = null;
    if (*(void**) ((byte*) pPhoto + 8) != null)
      delete(*(void**) ((byte*) pPhoto + 8));
    *(void**) ((byte*) pPhoto + 8) = null;
    if (*(void**) pPhoto != null)
      delete(*(void**) pPhoto);
    *(void**) pPhoto = null;
    delete((void*) pPhoto);
  }

  /// <summary>
  /// Frees non-null pointer slots at offsets 0, 4, 16, 20, 24, 28 and 36, clearing each one, and
  /// then deletes the comment block. A null pointer is ignored.
  /// </summary>
  internal static unsafe void ReleasePhotoComment(flickrComment* pComment)
  {
    if (pComment == null)
      return;
    if (*(void**) pComment != null)
      delete(*(void**) pComment);
    *(void**) pComment = null;
    if (*(void**) ((byte*) pComment + 4) != null)
      delete(*(void**) ((byte*) pComment + 4));
    *(void**) ((byte*) pComment + 4) = null;
    if (*(void**) ((byte*) pComment + 16) != null)
      delete(*(void**) ((byte*) pComment + 16));
    *(void**) ((byte*) pComment + 16) = null;
    if (*(void**) ((byte*) pComment + 20) != null)
      delete(*(void**) ((byte*) pComment + 20));
    *(void**) ((byte*) pComment + 20) = null;
    if (*(void**) ((byte*) pComment + 24) != null)
      delete(*(void**) ((byte*) pComment + 24));
    *(void**) ((byte*) pComment + 24) = null;
    if (*(void**) ((byte*) pComment + 28) != null)
      delete(*(void**) ((byte*) pComment + 28));
    *(void**) ((byte*) pComment + 28) = null;
    if (*(void**) ((byte*) pComment + 36) != null)
      delete(*(void**) ((byte*) pComment + 36));
    *(void**) ((byte*) pComment + 36) = null;
    delete((void*) pComment);
  }

  /// <summary>
  /// Frees non-null pointer slots at offsets 16 and 12 and then deletes the block. A null pointer
  /// is ignored.
  /// </summary>
  internal static unsafe void ReleasePhotoInfo(flickrPhotoInfo* pInfo)
  {
    if (pInfo == null)
      return;
    if (*(void**) ((byte*) pInfo + 16) != null)
      delete(*(void**) ((byte*) pInfo + 16));
    *(void**) ((byte*) pInfo + 16) = null;
    if (*(void**) ((byte*) pInfo + 12) != null)
      delete(*(void**) ((byte*) pInfo + 12));
    *(void**) ((byte*) pInfo + 12) = null;
    delete((void*) pInfo);
  }
}
