/*
 * Finds a document's outline in a grayscale image and warps it to a straight-on rectangle.
 * TryDetectDocumentCorners takes the largest large contour that simplifies to four points,
 * OrderCorners puts those in the order WarpPerspective expects, and TryCorrect chains them or
 * falls back to an unchanged copy.
 */
using OpenCvSharp;

namespace Sollato.Core.Services.Preprocessing;

public static class PerspectiveCorrector
{
    /// <summary>
    /// The output is always a new Mat, warped or cloned, that the caller must dispose; the return
    /// value says which of the two it is.
    /// </summary>
    public static bool TryCorrect(Mat grayInput, out Mat output)
    {
        if (TryDetectDocumentCorners(grayInput, out Point2f[] corners))
        {
            output = WarpPerspective(grayInput, corners);
            return true;
        }

        output = grayInput.Clone();
        return false;
    }

    public static bool TryDetectDocumentCorners(Mat gray, out Point2f[] orderedCorners)
    {
        using Mat blurred = new Mat();
        Cv2.GaussianBlur(gray, blurred, new Size(5, 5), 0);

        using Mat edges = new Mat();
        Cv2.Canny(blurred, edges, 50, 150, 3, false);

        using Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5));
        using Mat dilatedEdges = new Mat();
        // Dilating the Canny edges with a 5×5 rectangle closes small gaps, so a page border forms
        // one contour.
        Cv2.Dilate(edges, dilatedEdges, kernel);

        Cv2.FindContours(
            dilatedEdges,
            out Point[][] contours,
            out _,
            RetrievalModes.List,
            ContourApproximationModes.ApproxSimple);

        // Example: a 1000×800 image has an area of 800,000, so a contour must enclose more than
        // 160,000 pixels.
        double imageArea = (double)gray.Width * gray.Height;

        var candidates = contours
            .Select(c => new { Contour = c, Area = Cv2.ContourArea(c) })
            .Where(x => x.Area > imageArea * 0.2)
            .OrderByDescending(x => x.Area);

        foreach (var candidate in candidates)
        {
            double perimeter = Cv2.ArcLength(candidate.Contour, true);
            // The tolerance is 2% of the perimeter, and the first (largest) candidate that reduces
            // to exactly four vertices wins.
            Point[] approximated = Cv2.ApproxPolyDP(candidate.Contour, 0.02 * perimeter, true);

            if (approximated.Length == 4)
            {
                orderedCorners = OrderCorners(approximated.Select(p => new Point2f(p.X, p.Y)).ToArray());
                return true;
            }
        }

        orderedCorners = Array.Empty<Point2f>();
        return false;
    }

    public static Point2f[] OrderCorners(Point2f[] points)
    {
        // In image coordinates, (10,20), (500,15), (510,700), (5,690) give TL (10,20) with the
        // smallest x+y, BR (510,700) with the largest, TR (500,15) with the largest x−y and BL
        // (5,690) with the smallest.
        Point2f topLeft = points.OrderBy(p => p.X + p.Y).First();
        Point2f bottomRight = points.OrderByDescending(p => p.X + p.Y).First();
        Point2f topRight = points.OrderByDescending(p => p.X - p.Y).First();
        Point2f bottomLeft = points.OrderBy(p => p.X - p.Y).First();

        return new[] { topLeft, topRight, bottomRight, bottomLeft };
    }

    public static Mat WarpPerspective(Mat src, Point2f[] orderedCorners)
    {
        Point2f topLeft = orderedCorners[0];
        Point2f topRight = orderedCorners[1];
        Point2f bottomRight = orderedCorners[2];
        Point2f bottomLeft = orderedCorners[3];

        // The longer edge of each opposite pair sets the size; the corners above give width
        // max(490, 505) = 505 and height max(670, 685) = 685.
        int width = (int)Math.Max(Distance(topLeft, topRight), Distance(bottomLeft, bottomRight));
        int height = (int)Math.Max(Distance(topLeft, bottomLeft), Distance(topRight, bottomRight));

        Point2f[] destination = new[]
        {
            new Point2f(0, 0),
            new Point2f(width - 1, 0),
            new Point2f(width - 1, height - 1),
            new Point2f(0, height - 1)
        };

        using Mat transform = Cv2.GetPerspectiveTransform(orderedCorners, destination);
        Mat warped = new Mat();
        Cv2.WarpPerspective(src, warped, transform, new Size(width, height), InterpolationFlags.Linear, BorderTypes.Constant);
        return warped;
    }

    private static double Distance(Point2f a, Point2f b) =>
        Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
}
