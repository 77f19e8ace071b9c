/*
 * Holds a swappable object source and forwards preparing, reading values and serializing to it.
 * The editor draws the current source next to a button that opens a picker, and the chosen source
 * replaces the held one. Serialization writes only the held source, so ReadSerial hands the whole
 * stream to ObjectSource.ReadSerial.
 */
using UnityEngine;


namespace Melvorio {
  public class ObjectSourceContainer {
    public ObjectSource os;

    public ObjectSourceContainer() {
    }

    public ObjectSourceContainer(ObjectSource o) {
      os = o;
    }

    public void EditDraw(EditDrawer ed) {
      if (os == null) {
        // A base ObjectSource placeholder is created so there is something to draw.
        os = new ObjectSource();
      }

      ed.Vertical(0, (r) => {
        GUILayout.Space(2);
        ed.Horizontal(0, (rr) => {
          GUILayout.Space(2);
          ed.DrawCustomBox(rr);
          os.EditDraw(ed);
          GUILayout.Space(8);
          ed.FontSize(14, () => {
            ed.Colorize(Color.green, () => {
              if (GUILayout.Button("♋", GUILayout.Width(25))) {
                // The picker's callback replaces the held source with the one that was chosen.
                ed.OpenSelectObjectSourceWindow((sos) => { os = sos; }, "Select Object Source");
              }
            });
          });
          GUILayout.Space(2);
        });
        GUILayout.Space(2);
      });
    }

    public void Prepare(GameAgent ga) {
      if(os != null) {
        os.Prepare(ga);
      }
    }

    public object GetValue(GameAgent ga) {
      if (os != null) {
        return os.GetValue(ga);
      }
      // An empty container gives a boxed 0f, the same default that OSFloat uses.
      return 0f;
    }

    public void WriteSerial(BulkSerialize.Writer w) {
      if (os == null) {
        os = new ObjectSource();
      }
      os.WriteSerial(w);
    }

    public static ObjectSourceContainer ReadSerial(BulkSerialize.Reader r) {
      return new ObjectSourceContainer(ObjectSource.ReadSerial(r));
    }
  }
}
