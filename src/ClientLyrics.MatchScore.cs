using System;
using System.Linq;

namespace ClearDesk {
 internal sealed partial class ClientLyrics {
  /// <summary>
  /// Fuzzy score of a candidate (title, artist, duration in seconds) against the playing song; -1
  /// means "another song". Title: 3 when equal, 1 when equal only after CleanTitle (brackets,
  /// feat., remaster removed). Artists: 3 for the same set, 2 when one list holds the other, 1 for
  /// any shared name, none shared rejects. Duration: 2 when both are known and within 2 s, 0 when
  /// either is unknown or within 3 s, otherwise rejected. Both sides are compared in file-name
  /// form, because QQ cache names replace characters Windows forbids.
  /// </summary>
  internal static int MatchScore(MusicSnapshot song,string title,string artist,double durationSeconds){return MatchScore(song.Title,song.Artist,song.Duration.TotalSeconds,title,artist,durationSeconds);}
  internal static int MatchScore(string songTitle,string songArtist,double songSeconds,string title,string artist,double durationSeconds){
   if(String.IsNullOrWhiteSpace(songTitle)||String.IsNullOrWhiteSpace(title))return -1;
   int score;string a=FileNameText(songTitle),b=FileNameText(title);
   if(Normalize(a)==Normalize(b))score=3;else if(CleanTitle(a)==CleanTitle(b))score=1;else return -1;
   string[] mine=ArtistList(FileNameText(songArtist)),theirs=ArtistList(FileNameText(artist));int shared=mine.Intersect(theirs,StringComparer.Ordinal).Count();
   if(shared==0)return -1;score+=shared==mine.Length&&shared==theirs.Length?3:shared==mine.Length||shared==theirs.Length?2:1;
   bool known=songSeconds>=1&&durationSeconds>=1;double gap=Math.Abs(songSeconds-durationSeconds);
   if(known&&gap>3)return -1;return score+(known&&gap<=2?2:0);
  }
 }
}
