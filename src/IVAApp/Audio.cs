/*
 * Plays an embedded sound resource asynchronously with a new SoundPlayer per call, keeping the
 * latest in m_player.
 */
namespace IVAApp {

  using System.IO;
  using System.Media;

  public class Audio : IAudio {

    private SoundPlayer m_player;

    public void Play(string fileName) {
      var sp = new SoundPlayer();
      sp.Stream = AppResources.EmbeddedResourceProvider.GetStream(fileName, FileMode.Open, FileAccess.Read);
      sp.Play();
      m_player = sp;
    }

  }

}
