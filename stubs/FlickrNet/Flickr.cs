// Stand-in for the Flickr service and its client library FlickrNet, in one and in process: the
// members that Module1 calls, answered from state that every Flickr object of the process shares.
// Accounts come from accounts.txt beside the assembly (or the file that FLICKR_ACCOUNTS names);
// uploaded files are kept in the folder that FLICKR_STORE names (by default flickr-stub under the
// temp folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FlickrNet
{
  public enum AuthLevel { None, Read, Write, Delete }

  public class FlickrException : Exception
  {
    public FlickrException(string message) : base(message) { }
  }

  public class User { public string UserId; }

  public class Auth { public string Token; public User User; }

  public class Size { public string Label; public int Width; public int Height; public string Source; }

  public class Sizes { public Size[] SizeCollection; }

  public class Person { public string UserId; public string UserName; public string Location; public bool IsPro; public Uri BuddyIconUrl; }

  public class Photoset { public string PhotosetId; public string Title; public string Url; public List<string> PhotoIds = new List<string>(); }

  public class PhotoInfo { public DateTime DateUploaded; public bool IsFavorite; }

  public class UserStatus
  {
    public long BandwidthMax, BandwidthUsed, FilesizeMax, UploadedVideo, RemainingVideos;
    public bool IsPro;
  }

  public class Flickr
  {
    class Photo { public string Owner, Title, File; public DateTime Uploaded; public int Width, Height; public long Bytes; }

    static readonly List<Person> Accounts = LoadAccounts();
    static readonly HashSet<string> Frobs = new HashSet<string>();
    static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
    static readonly Dictionary<string, Photo> Photos = new Dictionary<string, Photo>();
    static readonly Dictionary<string, Photoset> Photosets = new Dictionary<string, Photoset>();
    static readonly Dictionary<string, string> Comments = new Dictionary<string, string>();
    static readonly HashSet<string> Favorites = new HashSet<string>();
    static long lastId = DateTime.UtcNow.Ticks / 10000;

    readonly string apiKey, sharedSecret;

    public string ApiToken { get; set; }

    public Flickr(string apiKey, string sharedSecret)
    {
      this.apiKey = apiKey;
      this.sharedSecret = sharedSecret;
    }

    static List<Person> LoadAccounts()
    {
      string file = Environment.GetEnvironmentVariable("FLICKR_ACCOUNTS") ?? Path.Combine(AppContext.BaseDirectory, "accounts.txt");
      return File.ReadAllLines(file).Where(line => !line.StartsWith("#")).Select(line => line.Split('\t')).Where(f => f.Length == 4)
        .Select(f => new Person { UserId = f[0], UserName = f[1], Location = f[2], IsPro = f[3] == "pro", BuddyIconUrl = new Uri("https://www.flickr.com/buddyicons/" + f[0] + ".jpg") })
        .ToList();
    }

    static string NewId() => (++lastId).ToString();

    static string Store()
    {
      string dir = Environment.GetEnvironmentVariable("FLICKR_STORE") ?? Path.Combine(Path.GetTempPath(), "flickr-stub");
      Directory.CreateDirectory(dir);
      return dir;
    }

    // The user whom ApiToken signs in; calls that act for a user need one.
    string Caller()
    {
      if (ApiToken == null || !Tokens.TryGetValue(ApiToken, out string userId))
        throw new FlickrException("Insufficient permissions. Method requires a valid auth token");
      return userId;
    }

    static Photo FindPhoto(string photoId)
    {
      if (photoId == null || !Photos.TryGetValue(photoId, out Photo photo))
        throw new FlickrException("Photo \"" + photoId + "\" not found");
      return photo;
    }

    public string AuthGetFrob()
    {
      string frob = Guid.NewGuid().ToString("N");
      Frobs.Add(frob);
      return frob;
    }

    // The sign-in page's address, signed as the service signs calls.
    public string AuthCalcUrl(string frob, AuthLevel authLevel)
    {
      // An unknown frob throws here, unlike FlickrNet, which builds this address locally from
      // whatever frob it is given.
      if (!Frobs.Contains(frob))
        throw new FlickrException("Invalid frob");
      string perms = authLevel.ToString().ToLowerInvariant();
      string signed = sharedSecret + "api_key" + apiKey + "frob" + frob + "perms" + perms;
      string sig = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(signed)));
      return "https://www.flickr.com/services/auth/?api_key=" + apiKey + "&perms=" + perms + "&frob=" + frob + "&api_sig=" + sig;
    }

    public Auth AuthGetToken(string frob)
    {
      if (!Frobs.Remove(frob))
        throw new FlickrException("Invalid frob");
      string token = Guid.NewGuid().ToString("N");
      // The token goes to the first account without any visit to the sign-in page, unlike the
      // service, which issues a token only after a user approves the frob there.
      Tokens[token] = Accounts[0].UserId;
      return AuthCheckToken(token);
    }

    public Auth AuthCheckToken(string token)
    {
      if (!Tokens.TryGetValue(token, out string userId))
        throw new FlickrException("Invalid auth token");
      return new Auth { Token = token, User = new User { UserId = userId } };
    }

    public string UploadPicture(string filename, string title, string description, string tags, bool isPublic, bool isFamily, bool isFriend)
    {
      string owner = Caller();
      byte[] data = File.ReadAllBytes(filename);
      int[] size = PixelSize(data);
      string photoId = NewId();
      string file = Path.Combine(Store(), photoId + Path.GetExtension(filename));
      File.WriteAllBytes(file, data);
      Photos[photoId] = new Photo { Owner = owner, Title = title, File = file, Uploaded = DateTime.UtcNow, Width = size[0], Height = size[1], Bytes = data.Length };
      return photoId;
    }

    // Width and height from a PNG's IHDR chunk or a JPEG's start-of-frame segment.
    static int[] PixelSize(byte[] d)
    {
      if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
        return new[] { BigEndian(d, 16, 4), BigEndian(d, 20, 4) };
      int i = 2;
      while (d.Length > 1 && d[0] == 0xFF && d[1] == 0xD8 && i + 9 < d.Length && d[i] == 0xFF)
      {
        int marker = d[i + 1];
        if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
          return new[] { BigEndian(d, i + 7, 2), BigEndian(d, i + 5, 2) };
        i += 2 + BigEndian(d, i + 2, 2);
      }
      throw new FlickrException("Filetype was not recognised");
    }

    static int BigEndian(byte[] d, int at, int count)
    {
      int value = 0;
      for (int k = 0; k < count; k++)
        value = value << 8 | d[at + k];
      return value;
    }

    public Sizes PhotosGetSizes(string photoId)
    {
      Photo photo = FindPhoto(photoId);
      // Every size shares the stored original's local file address as its Source, unlike the
      // service, which gives each size its own image address.
      string source = new Uri(photo.File).AbsoluteUri;
      int longest = Math.Max(photo.Width, photo.Height);
      var sizes = new List<Size>();
      if (Math.Min(photo.Width, photo.Height) >= 75)
        sizes.Add(new Size { Label = "Square", Width = 75, Height = 75, Source = source });
      foreach (var (label, edge) in new[] { ("Thumbnail", 100), ("Small", 240), ("Medium", 500), ("Large", 1024) })
      {
        if (edge <= longest)
          sizes.Add(new Size { Label = label, Width = photo.Width * edge / longest, Height = photo.Height * edge / longest, Source = source });
      }
      sizes.Add(new Size { Label = "Original", Width = photo.Width, Height = photo.Height, Source = source });
      return new Sizes { SizeCollection = sizes.ToArray() };
    }

    public PhotoInfo PhotosGetInfo(string photoId)
    {
      Photo photo = FindPhoto(photoId);
      bool favorite = ApiToken != null && Tokens.TryGetValue(ApiToken, out string userId) && Favorites.Contains(userId + " " + photoId);
      return new PhotoInfo { DateUploaded = photo.Uploaded, IsFavorite = favorite };
    }

    public void PhotosDelete(string photoId)
    {
      Caller();
      Photo photo = FindPhoto(photoId);
      Photos.Remove(photoId);
      File.Delete(photo.File);
    }

    public Photoset PhotosetsCreate(string title, string primaryPhotoId)
    {
      string owner = Caller();
      FindPhoto(primaryPhotoId);
      string photosetId = NewId();
      var photoset = new Photoset { PhotosetId = photosetId, Title = title, Url = "https://www.flickr.com/photos/" + owner + "/sets/" + photosetId + "/" };
      photoset.PhotoIds.Add(primaryPhotoId);
      Photosets[photosetId] = photoset;
      return photoset;
    }

    public void PhotosetsAddPhoto(string photosetId, string photoId)
    {
      Caller();
      if (photosetId == null || !Photosets.TryGetValue(photosetId, out Photoset photoset))
        throw new FlickrException("Photoset \"" + photosetId + "\" not found");
      FindPhoto(photoId);
      if (photoset.PhotoIds.Contains(photoId))
        throw new FlickrException("Photo already in set");
      photoset.PhotoIds.Add(photoId);
    }

    public string PhotosCommentsAddComment(string photoId, string commentText)
    {
      Caller();
      FindPhoto(photoId);
      string commentId = NewId();
      Comments[commentId] = photoId + " " + commentText;
      return commentId;
    }

    public void PhotosCommentsDeleteComment(string commentId)
    {
      Caller();
      if (commentId == null || !Comments.Remove(commentId))
        throw new FlickrException("Comment \"" + commentId + "\" not found");
    }

    public bool FavoritesAdd(string photoId)
    {
      string userId = Caller();
      FindPhoto(photoId);
      if (!Favorites.Add(userId + " " + photoId))
        throw new FlickrException("Photo is already in favorites");
      return true;
    }

    public bool FavoritesRemove(string photoId)
    {
      string userId = Caller();
      FindPhoto(photoId);
      if (!Favorites.Remove(userId + " " + photoId))
        throw new FlickrException("Photo not in favorites");
      return true;
    }

    public Person PeopleGetInfo(string userId)
    {
      return Accounts.Find(person => person.UserId == userId) ?? throw new FlickrException("User \"" + userId + "\" not found");
    }

    // Limits by account type: a free account has 300 MB a month, 30 MB a file and 2 videos a
    // month; a pro account 10 GB, 200 MB and 500. Only photos are uploaded, so no video is used.
    public UserStatus PeopleGetUploadStatus()
    {
      Person person = PeopleGetInfo(Caller());
      var monthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
      long used = Photos.Values.Where(p => p.Owner == person.UserId && p.Uploaded >= monthStart).Sum(p => p.Bytes);
      long videosMax = person.IsPro ? 500 : 2;
      return new UserStatus
      {
        BandwidthMax = person.IsPro ? 10L << 30 : 300L << 20,
        BandwidthUsed = used,
        FilesizeMax = person.IsPro ? 200L << 20 : 30L << 20,
        UploadedVideo = 0,
        RemainingVideos = videosMax,
        IsPro = person.IsPro
      };
    }
  }
}
