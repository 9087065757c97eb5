/*
 * Produces a 128-pixel sprite of a model. It places a copy far off on its own layer, frames it
 * with a disabled camera and its own light, and renders it twice. Render changes the world's
 * directional lights, fog, ambient lighting and the active render texture. Its finally block puts
 * all of these back, destroys the copy and the rig, and releases the render texture, whether
 * drawing succeeded or not. Every texture and sprite it returns stays in s_made until Unload
 * destroys them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CorewoodFortified
{
  // Renders an icon of a tower off-screen. The model is drawn twice, against a black and
  // against a white background, and the difference between the two passes gives coverage,
  // so translucent parts keep their colour while their alpha follows how much they cover.
  // The camera only ever renders into a temporary render texture.
  internal static class TowerIcon
  {
    private static readonly Vector3 Away = new Vector3(0f, 5000f, 0f);

    private const int Size = 128;
    /// <summary>
    /// The copy, the camera's culling mask and the light all use this one layer, so nothing else in
    /// the scene enters the picture.
    /// </summary>
    private const int Layer = 31;

    /// <summary>
    /// Holds every generated texture and sprite until Unload.
    /// </summary>
    private static readonly List<Object> s_made = new List<Object>();

    public static Sprite Render( GameObject model )
    {
      GameObject instance = null;
      GameObject rig = null;
      RenderTexture target = null;
      RenderTexture previous = RenderTexture.active;
      var lights = new List<Light>();
      bool fog = RenderSettings.fog;
      AmbientMode ambient = RenderSettings.ambientMode;
      Color ambientColor = RenderSettings.ambientLight;

      try
      {
        instance = Object.Instantiate( model, Away, Quaternion.identity );

        foreach( LODGroup lod in instance.GetComponentsInChildren<LODGroup>( true ) )
          Object.DestroyImmediate( lod );

        // The bounds start as an empty box at Away and are replaced by the first renderer's
        // bounds, so that point is never folded in; with no renderer there is nothing to frame and
        // null is returned.
        var bounds = new Bounds( Away, Vector3.zero );
        bool any = false;
        foreach( Transform t in instance.GetComponentsInChildren<Transform>( true ) )
          t.gameObject.layer = Layer;

        foreach( Renderer r in instance.GetComponentsInChildren<Renderer>( true ) )
        {
          if( any )
            bounds.Encapsulate( r.bounds );
          else
            bounds = r.bounds;
          any = true;
        }
        if( !any )
          return null;

        rig = new GameObject( "CWChain_IconRig" );
        var camera = rig.AddComponent<Camera>();
        camera.enabled = false;
        camera.cullingMask = 1 << Layer;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.fieldOfView = 24f;
        camera.renderingPath = RenderingPath.Forward;
        camera.allowHDR = false;
        camera.allowMSAA = false;

        // Far enough back to see all of it.
        var direction = new Vector3( 0.75f, 0.55f, 1f ).normalized;
        float radius = bounds.extents.magnitude;
        // Radius over the sine of half the view angle is the distance at which the bounding sphere
        // just fits, and 0.92 moves in a little tighter. For a radius of 5: sin 12° ≈ 0.208, 5 /
        // 0.208 ≈ 24.0, and times 0.92 that gives ≈ 22.1.
        float distance = radius / Mathf.Sin( camera.fieldOfView * 0.5f * Mathf.Deg2Rad ) * 0.92f;
        camera.transform.position = bounds.center + direction * distance;
        camera.transform.LookAt( bounds.center );
        // The clip planes sit two radii either side of the camera's distance, with the near plane
        // kept at 0.05 or more.
        camera.nearClipPlane = Mathf.Max( 0.05f, distance - radius * 2f );
        camera.farClipPlane = distance + radius * 2f;

        var lightObject = new GameObject( "light" );
        lightObject.transform.SetParent( rig.transform, false );
        lightObject.transform.rotation = Quaternion.LookRotation( new Vector3( -0.5f, -0.8f, -0.6f ) );
        var sun = lightObject.AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.intensity = 1.1f;
        sun.color = new Color( 1f, 0.96f, 0.9f );
        sun.cullingMask = 1 << Layer;
        sun.shadows = LightShadows.None;

        // The world's own directional lights would light the rig too.
        foreach( Light other in Object.FindObjectsByType<Light>( FindObjectsSortMode.None ) )
        {
          // Only the lights turned off here are recorded, so finally re-enables those and leaves
          // lights that were already off untouched.
          if( other == sun || !other.enabled || other.type != LightType.Directional )
            continue;
          other.enabled = false;
          lights.Add( other );
        }

        // Fog and the world's ambient light would tint both passes; a flat ambient gives the same
        // fill on every render.
        RenderSettings.fog = false;
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = new Color( 0.55f, 0.55f, 0.6f );

        // Both passes share one target, and each Draw reads it back before the next render
        // overwrites it.
        target = camera.targetTexture = RenderTexture.GetTemporary( Size, Size, 24, RenderTextureFormat.ARGB32 );
        Color[] black = Draw( camera, target, Color.black );
        Color[] white = Draw( camera, target, Color.white );

        // coverage = 1 - (white - black)/3, and the black pass divided by it gives the colour.
        var pixels = new Color[black.Length];
        // A pixel of colour c and coverage a reads c·a on black and c·a + (1 − a) on white, so
        // each channel's difference is 1 − a. With c = 0.6 and a = 0.5: black gives 0.3, white
        // gives 0.8, coverage is 1 − 0.5 = 0.5, and colour is 0.3 / 0.5 = 0.6.
        for( int i = 0; i < pixels.Length; i++ )
        {
          Color darker = black[i];
          Color lighter = white[i];
          float coverage = Mathf.Clamp01( 1f - ( ( lighter.r - darker.r )
            + ( lighter.g - darker.g ) + ( lighter.b - darker.b ) ) / 3f );
          // Near-empty pixels become clear rather than being divided by almost nothing.
          pixels[i] = coverage > 0.004f
            ? new Color( darker.r / coverage, darker.g / coverage, darker.b / coverage, coverage )
            : Color.clear;
        }

        var texture = new Texture2D( Size, Size, TextureFormat.RGBA32, false );
        s_made.Add( texture );
        // Named after the model's parent when it has one, otherwise after the model itself.
        texture.name = "CWChain_icon_" + ( model.transform.parent ? model.transform.parent : model.transform ).name;
        texture.SetPixels( pixels );
        texture.Apply();

        var sprite = Sprite.Create( texture, new Rect( 0f, 0f, Size, Size ), new Vector2( 0.5f, 0.5f ), 100f );
        sprite.name = texture.name;
        s_made.Add( sprite );
        return sprite;
      }
      catch( System.Exception ex )
      {
        // Any failure yields null, and finally still restores the scene.
        Jotunn.Logger.LogWarning( "tower picture not drawn: " + ex.Message );
        return null;
      }
      finally
      {
        foreach( Light light in lights )
        {
          if( light != null )
            light.enabled = true;
        }

        RenderSettings.fog = fog;
        RenderSettings.ambientMode = ambient;
        RenderSettings.ambientLight = ambientColor;
        RenderTexture.active = previous;

        if( target != null )
          RenderTexture.ReleaseTemporary( target );
        if( instance != null )
          Object.DestroyImmediate( instance );
        if( rig != null )
          Object.DestroyImmediate( rig );
      }
    }

    /// <summary>Renders against one background colour and reads the result back.</summary>
    private static Color[] Draw( Camera camera, RenderTexture target, Color background )
    {
      camera.backgroundColor = background;
      camera.Render();

      // ReadPixels copies from the active render texture, so the target is made active here;
      // Render's finally restores the previous one.
      RenderTexture.active = target;
      var texture = new Texture2D( Size, Size, TextureFormat.RGBA32, false );
      texture.ReadPixels( new Rect( 0f, 0f, Size, Size ), 0, 0 );
      texture.Apply();
      Color[] pixels = texture.GetPixels();
      // The readback texture only carries the pixels and is destroyed once they are copied out.
      Object.DestroyImmediate( texture );
      return pixels;
    }

    public static void Unload()
    {
      // Destroys every texture and sprite made so far.
      foreach( Object made in s_made )
      {
        // Destroy is deferred to the end of the frame, and entries already destroyed compare equal
        // to null and are skipped.
        if( made != null )
          Object.Destroy( made );
      }
      s_made.Clear();
    }
  }
}
