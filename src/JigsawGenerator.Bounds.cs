using UnityEngine;

public partial class JigsawGenerator
{
    /// <summary>
    /// Finds the box around the mask's visible pixels. pixelRect gets it in pixels; the returned
    /// bounds are in the piece quad's own units (a unit quad centred on 0), as the piece collider
    /// uses them. A fully transparent mask gives the whole quad.
    /// </summary>
    private static Bounds GetNonTransparentBounds(Texture2D mask, ref Rect pixelRect)
    {
        int width = mask.width;
        int height = mask.height;
        Color32[] pixels = mask.GetPixels32();
        int minX = width, minY = height, maxX = -1, maxY = -1;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (pixels[y * width + x].a > 0)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
        }

        if (maxX < 0)
        {
            minX = 0; minY = 0; maxX = width - 1; maxY = height - 1;
        }

        pixelRect = new Rect(minX, minY, maxX - minX + 1, maxY - minY + 1);
        Vector3 size = new Vector3(pixelRect.width / width, pixelRect.height / height, 1f);
        Vector3 center = new Vector3(pixelRect.center.x / width - 0.5f, pixelRect.center.y / height - 0.5f, 0f);
        return new Bounds(center, size);
    }
}
