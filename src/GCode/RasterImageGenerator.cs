/*
 * Turns a bitmap into laser G-code laid onto a parallelogram in Rhino space given by three
 * corners, and also produces a size estimate and a processed preview from the same image pipeline.
 * Every path first resamples the image into a grid of gray values in 0..1, where 1 is white,
 * through SampleProcessed, then optionally makes it black and white by dithering or threshold.
 * Build then cuts the placement rectangle, in local millimetres, into parallel scan lines at the
 * chosen angle, samples each line, converts gray to S power and merges equal-power neighbours into
 * single moves before mapping points to world coordinates. Frame moves go to a separate list from
 * the engraving lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Rhino.Geometry;

namespace RhinoLaserGRBL.GCode
{
 internal static class RasterImageGenerator
 {
  /// <summary>
  /// Formats with at most three decimals and invariant culture so coordinates always use a period:
  /// 12.34567 becomes "12.346" and 5.0 becomes "5".
  /// </summary>
  static string N(double v){return v.ToString("0.###",CultureInfo.InvariantCulture);}
  public static LaserJob Build(string filePath, Point3d p00, Point3d p10, Point3d p01, double lineMm, double scanAngleDeg, double feed, double minPowerPct, double maxPowerPct,int maxS, bool invert,bool dither,bool threshold,double brightness,double contrast,double gamma,int grayLevels,bool skipBlankLines)
  {
   // Invalid settings throw ArgumentException instead of producing an empty job.
   if(lineMm<=0 || feed<=0) throw new ArgumentException("Line interval and speed must be greater than zero.");
   var u=p10-p00; var v=p01-p00; double width=u.Length, height=v.Length;
   if(width<=0.001 || height<=0.001) throw new ArgumentException("Image placement has zero width or height.");
   using(var bmp=new Bitmap(filePath))
   {
    if(bmp.Width<1 || bmp.Height<1) throw new ArgumentException("Image has no pixels.");
    // Always sample by millimetres, not by monitor DPI. Samples are limited to 2,000,000.
    int rows=Math.Max(2,(int)Math.Ceiling(height/lineMm)+1);
    // Grid spacing is lineMm in both directions, plus one sample so both edges are included; 10 mm
    // at 0.5 mm gives 21 samples.
    int cols=Math.Max(2,(int)Math.Ceiling(width/lineMm)+1);
    // Multiplied as long so a very large grid cannot overflow int before the cap is checked.
    if((long)rows*cols>2000000) throw new ArgumentException("Raster exceeds 2,000,000 samples. Increase Line mm or reduce image size.");
    double[,] gray=SampleProcessed(bmp,rows,cols,brightness,contrast,gamma,invert);
    // Dithering takes precedence when both dither and threshold are set.
    if(dither) FloydSteinberg(gray,rows,cols); else if(threshold) Threshold(gray,rows,cols);
    grayLevels=Math.Max(2,Math.Min(64,grayLevels));
    // Example: maxS 1000 with 10% and 80% gives minS 100 and levelMaxS 800; percentages are
    // clamped to 0..100 and the pair is swapped if given in reverse order.
    int minS=(int)Math.Round(Math.Max(0,Math.Min(100,minPowerPct))*maxS/100.0);
    int levelMaxS=(int)Math.Round(Math.Max(0,Math.Min(100,maxPowerPct))*maxS/100.0);
    if(levelMaxS<minS){int t=minS;minS=levelMaxS;levelMaxS=t;}
    // NormalizeAngle folds the angle into [0,180), since a direction and its opposite give the
    // same lines; -30° becomes 150°.
    double angle=NormalizeAngle(scanAngleDeg)*Math.PI/180.0;
    var dir=new Vector2d(Math.Cos(angle),Math.Sin(angle));
    var normal=new Vector2d(-dir.Y,dir.X);
    // Project all four image corners onto the scan normal; scan the full extent.
    var corners=new[]{new Point2d(0,0),new Point2d(width,0),new Point2d(width,height),new Point2d(0,height)};
    double minN=double.PositiveInfinity,maxN=double.NegativeInfinity;
    foreach(var c in corners){double vv=c.X*normal.X+c.Y*normal.Y;minN=Math.Min(minN,vv);maxN=Math.Max(maxN,vv);}    
    // At angle 0 the normal is (0,1), so the extent is just the height: 10 mm at 0.5 mm gives 21
    // scan lines.
    int scanRows=Math.Max(1,(int)Math.Floor((maxN-minN)/lineMm)+1);
    var job=new LaserJob{RasterRows=scanRows,RasterColumns=cols};
    // Fourth corner of the parallelogram spanned by the two edge vectors.
    var p11=p10+(p01-p00);
    job.Bounds=new BoundingBox(new[]{p00,p10,p01,p11});
    // These four header lines must stay first, because the IMAGE_SCAN comment is later inserted at
    // index 4, right after them.
    job.Lines.Add("G21"); job.Lines.Add("G90"); job.Lines.Add("M5"); job.Lines.Add("S0");
    int engraved=0, skipped=0; int maxSamples=0;
    for(int row=0;row<scanRows;row++)
    {
      double nCoord=minN+row*lineMm; Point2d a,b;
      // Lines that miss the rectangle or only touch a corner are dropped without counting as
      // engraved or skipped.
      if(!ClipInfiniteLineToRect(dir,normal,nCoord,width,height,out a,out b)) continue;
      double length=a.DistanceTo(b); int samples=Math.Max(2,(int)Math.Ceiling(length/lineMm)+1);
      maxSamples=Math.Max(maxSamples,samples);
      // Odd rows run opposite to their clipped order, so consecutive lines alternate direction.
      bool reverse=(row&1)==1; if(reverse){var t=a;a=b;b=t;}
      var points=new Point2d[samples]; var powers=new int[samples]; bool any=false;
      for(int i=0;i<samples;i++)
      {
        double t=samples==1?0:i/(double)(samples-1);
        var p=new Point2d(a.X+(b.X-a.X)*t,a.Y+(b.Y-a.Y)*t); points[i]=p;
        // Points are in local millimetres; dividing by width and height gives the 0..1 coordinates
        // SampleGray expects.
        int cp=Power(SampleGray(gray,rows,cols,p.X/width,p.Y/height),dither||threshold,grayLevels,minS,levelMaxS);
        powers[i]=cp; if(cp>0) any=true;
      }
      // When skipBlankLines is set, a line whose samples all have zero power is left out entirely.
      if(!any && skipBlankLines){skipped++;continue;}
      engraved++;
      var start=LocalToWorld(p00,p10,p01,width,height,points[0]);
      // Laser off for the rapid move to the line start, then M4 before the cutting moves.
      job.Lines.Add("M5");
      job.Lines.Add("G0 X"+N(start.X)+" Y"+N(start.Y));
      job.Lines.Add("M4");
      bool firstFeed=true;
      int seg=0;
      // Each G1 goes from points[seg] to points[end] at powers[seg]. Example: powers [0,0,5,5,5,0]
      // give a move to point 2 at S0, then a move to point 5 at S5, so six samples become two
      // moves.
      while(seg<samples-1)
      {
        int pwr=powers[seg];
        int end=seg+1;
        while(end<samples-1 && powers[end]==pwr) end++;
        var p=LocalToWorld(p00,p10,p01,width,height,points[end]);
        // Feed is written only on the first G1 of each scan line; the following G1 lines rely on
        // it staying in effect.
        string f=firstFeed?" F"+N(feed):string.Empty;
        job.Lines.Add($"G1 X{N(p.X)} Y{N(p.Y)} S{pwr}{f}");
        firstFeed=false;
        seg=end;
      }
      job.Lines.Add("M5");
    }
    // RasterColumns is overwritten here with the longest scan line's sample count, replacing the
    // grid width set when the job was created.
    job.RasterRows=scanRows; job.RasterColumns=maxSamples;job.RasterEngravedRows=engraved;job.RasterSkippedRows=skipped;
    job.Lines.Add("M5"); job.Lines.Add("S0"); job.Lines.Add("G0 X0 Y0");
    AddFrame(job,p00,p10,p11,p01);
    // Lines starting with ";" are G-code comments, so this summary does not move the machine.
    job.Lines.Insert(4,$"; IMAGE_SCAN angle={NormalizeAngle(scanAngleDeg):0.###} lines={scanRows} engraved={engraved} skipped={skipped}");
    return job;
   }
  }
  /// <summary>
  /// Builds a summary string without creating the job: the scan-line count and line length come
  /// from the rectangle's extents across and along the scan direction, and the run count is
  /// measured on a preview grid of at most 180 by 240 cells and scaled up.
  /// </summary>
  public static string Estimate(string filePath,double widthMm,double heightMm,double lineMm,double scanAngleDeg,double brightness,double contrast,double gamma,bool invert,bool dither,bool threshold,int grayLevels)
  {
    using(var bmp=new Bitmap(filePath))
    {
      double angle=NormalizeAngle(scanAngleDeg)*Math.PI/180.0;
      // This is the extent Build gets by projecting the corners onto the normal; at 90° it is
      // simply the width.
      double extent=Math.Abs(widthMm*Math.Sin(angle))+Math.Abs(heightMm*Math.Cos(angle));
      int rows=Math.Max(1,(int)Math.Floor(extent/lineMm)+1);
      double lineLen=Math.Abs(widthMm*Math.Cos(angle))+Math.Abs(heightMm*Math.Sin(angle));
      int cols=Math.Max(2,(int)Math.Ceiling(lineLen/lineMm)+1);
      long raw=(long)rows*cols;
      int previewRows=Math.Min(Math.Max(2,(int)Math.Ceiling(heightMm/lineMm)+1),180);
      int previewCols=Math.Min(Math.Max(2,(int)Math.Ceiling(widthMm/lineMm)+1),240);
      double[,] gray=SampleProcessed(bmp,previewRows,previewCols,brightness,contrast,gamma,invert);
      if(dither)FloydSteinberg(gray,previewRows,previewCols);else if(threshold)Threshold(gray,previewRows,previewCols);
      int runs=0;grayLevels=Math.Max(2,Math.Min(64,grayLevels));
      for(int y=0;y<previewRows;y++)
      {
        int prev=-1;
        for(int x=0;x<previewCols;x++)
        {
          // Runs are counted along preview rows, and each change of power level starts a new run;
          // binary modes use levels 1 and 0.
          int power=dither||threshold ? (gray[y,x]<0.5?1:0) : (int)Math.Round((1-gray[y,x])*(grayLevels-1));
          if(power!=prev){runs++;prev=power;}
        }
      }
      // Scales the preview run count by how much larger the full job is in each direction.
      long optimized=(long)Math.Ceiling(runs*((double)rows/previewRows)*((double)cols/previewCols));
      return $"{widthMm:0.#}×{heightMm:0.#} mm • angle {NormalizeAngle(scanAngleDeg):0.#}° • {rows} scan lines • {raw:N0} raw samples • ~{optimized:N0} optimized runs";
    }
  }
  public static void SaveProcessedPreview(string input,string output,double brightness,double contrast,double gamma,bool invert,bool dither,bool threshold,out double heightMm,double widthMm)
  {
   using(var bmp=new Bitmap(input))
   {
    // Keeps the image's aspect ratio: 800×400 pixels at 100 mm wide gives 50 mm high.
    heightMm=widthMm*bmp.Height/bmp.Width;
    int w=Math.Min(600,bmp.Width);
    int h=Math.Max(1,(int)Math.Round((double)w*bmp.Height/bmp.Width));
    double[,] g=SampleProcessed(bmp,h,w,brightness,contrast,gamma,invert);
    if(dither) FloydSteinberg(g,h,w); else if(threshold) Threshold(g,h,w);
    using(var preview=new Bitmap(w,h))
    {
      for(int y=0;y<h;y++)for(int x=0;x<w;x++)
      {
        // Gray 0..1 maps to 0..255, so the PNG shows processed tones, darker where power will be
        // higher.
        int val=(int)Math.Round(Math.Max(0,Math.Min(1,g[y,x]))*255);
        preview.SetPixel(x,y,Color.FromArgb(val,val,val));
      }
      preview.Save(output,System.Drawing.Imaging.ImageFormat.Png);
    }
   }
  }
  static Point3d LocalToWorld(Point3d p00,Point3d p10,Point3d p01,double width,double height,Point2d p)
  {
   // ex and ey are unit vectors along the two placed edges, so local millimetres map onto the
   // parallelogram; (width, height) lands on p11.
   var ex=(p10-p00)/width; var ey=(p01-p00)/height;
   return p00+ex*p.X+ey*p.Y;
  }
  /// <summary>
  /// The scan line is the set of points normal·n + s·dir; each branch solves for s where it meets a
  /// vertical or horizontal edge, and of up to four in-bounds hits the farthest-apart pair becomes
  /// the segment ends.
  /// </summary>
  static bool ClipInfiniteLineToRect(Vector2d dir,Vector2d normal,double n,double width,double height,out Point2d a,out Point2d b)
  {
   var hits=new List<Point2d>(4);
   // Intersections with x=0, x=width, y=0, y=height.
   if(Math.Abs(dir.X)>1e-12)
   {
    AddHit(hits,new Point2d(0,(dir.Y*((0-normal.X*n)/dir.X))+normal.Y*n),width,height);
    AddHit(hits,new Point2d(width,(dir.Y*((width-normal.X*n)/dir.X))+normal.Y*n),width,height);
   }
   // Like the x-edges above, skipped when the direction is parallel to them, which avoids dividing
   // by nearly zero.
   if(Math.Abs(dir.Y)>1e-12)
   {
    AddHit(hits,new Point2d((dir.X*((0-normal.Y*n)/dir.Y))+normal.X*n,0),width,height);
    AddHit(hits,new Point2d((dir.X*((height-normal.Y*n)/dir.Y))+normal.X*n,height),width,height);
   }
   if(hits.Count<2){a=Point2d.Unset;b=Point2d.Unset;return false;}
   double best=-1;a=hits[0];b=hits[1];
   for(int i=0;i<hits.Count;i++)
    for(int j=i+1;j<hits.Count;j++)
    {
      double d=hits[i].DistanceTo(hits[j]);
      if(d>best){best=d;a=hits[i];b=hits[j];}
    }
   // A near-zero length means the line only grazed a corner.
   return best>1e-9;
  }
  static void AddHit(List<Point2d> hits,Point2d p,double width,double height)
  {
   const double eps=1e-7;
   // Hits slightly outside are clamped onto the edge, and near-duplicates, such as a corner found
   // from two edges, are dropped.
   if(p.X<-eps||p.X>width+eps||p.Y<-eps||p.Y>height+eps)return;
   p.X=Math.Max(0,Math.Min(width,p.X));p.Y=Math.Max(0,Math.Min(height,p.Y));
   foreach(var h in hits)if(h.DistanceTo(p)<eps)return;
   hits.Add(p);
  }
  static double NormalizeAngle(double a){a%=180.0;if(a<0)a+=180.0;return a;}
  static double SampleGray(double[,] g,int rows,int cols,double u,double v)
  {
   // Nearest-neighbour lookup: u=0.5 in a 21-column grid rounds to column 10.
   u=Math.Max(0,Math.Min(1,u)); v=Math.Max(0,Math.Min(1,v));
   int x=Math.Min(cols-1,Math.Max(0,(int)Math.Round(u*(cols-1))));
   int y=Math.Min(rows-1,Math.Max(0,(int)Math.Round(v*(rows-1))));
   return g[y,x];
  }

  static double[,] SampleProcessed(Bitmap bmp,int rows,int cols,double brightness,double contrast,double gamma,bool invert)
  {
   var g=new double[rows,cols];
   // Tonal enhancement is applied before halftoning/threshold.
   double b=brightness/100.0;
   // Example: contrast 20 gives 1.2, squared to 1.44 and applied around mid-gray 0.5; contrast 0
   // leaves values unchanged.
   double c=(100.0+contrast)/100.0;
   c*=c; // mild perceptual contrast response
   gamma=Math.Max(0.2,Math.Min(3.0,gamma));
   for(int y=0;y<rows;y++)
   {
    // Picks the source pixel at each cell's centre; 100 pixels into 21 rows puts row 0 at pixel 2.
    int py=Math.Min(bmp.Height-1,(int)Math.Floor((y+0.5)*bmp.Height/rows));
    for(int x=0;x<cols;x++)
    {
     int px=Math.Min(bmp.Width-1,(int)Math.Floor((x+0.5)*bmp.Width/cols));
     var pixel=bmp.GetPixel(px,py);
     // Luminance with Rec. 709 weights, scaled to 0..1.
     double v=(0.2126*pixel.R+0.7152*pixel.G+0.0722*pixel.B)/255.0;
     v=Math.Max(0,Math.Min(1,v+b));
     v=(v-0.5)*c+0.5;
     v=Math.Max(0,Math.Min(1,v));
     // With gamma clamped to 0.2..3, gamma 2 raises 0.25 to 0.5 and lightens mid-tones.
     v=Math.Pow(v,1.0/gamma);
     g[y,x]=invert?1-v:v;
    }
   }
   return g;
  }
  static int Power(double gray,bool binary,int levels,int minS,int maxS)
  {
   // Binary mode gives full power for dark samples and none for light ones. Otherwise darkness
   // (1-gray) is snapped to level steps: gray 0.3 with 5 levels gives 0.7, rounded to 3/4, so minS
   // 100 and maxS 800 give 625.
   double t=binary ? (gray<0.5?1:0) : (1-gray);
   if(!binary) t=Math.Round(t*(levels-1))/(levels-1);
   // Zero-darkness samples return 0 rather than minS, so white areas get S0 instead of the minimum
   // power.
   if(t<=0.000001)return 0;
   return (int)Math.Round(minS+t*(maxS-minS));
  }
  static void AddFrame(LaserJob job,Point3d p00,Point3d p10,Point3d p11,Point3d p01)
  {
   // Frame lines trace the outline p00, p10, p11, p01 and back to p00 with rapid moves only and
   // the laser off, then return to origin.
   job.FrameLines.Add("G21");job.FrameLines.Add("G90");job.FrameLines.Add("M5");job.FrameLines.Add("S0");
   job.FrameLines.Add("G0 X"+N(p00.X)+" Y"+N(p00.Y));job.FrameLines.Add("G0 X"+N(p10.X)+" Y"+N(p10.Y));job.FrameLines.Add("G0 X"+N(p11.X)+" Y"+N(p11.Y));job.FrameLines.Add("G0 X"+N(p01.X)+" Y"+N(p01.Y));job.FrameLines.Add("G0 X"+N(p00.X)+" Y"+N(p00.Y));job.FrameLines.Add("G0 X0 Y0");
  }
  static void Threshold(double[,] g,int rows,int cols)
  {
    // Cut at 0.5: darker samples become 0 and the rest become 1.
    for(int y=0;y<rows;y++)for(int x=0;x<cols;x++)g[y,x]=g[y,x]<0.5?0d:1d;
  }
  static void FloydSteinberg(double[,] g,int rows,int cols)
  {
   for(int y=0;y<rows;y++)
   {
    for(int x=0;x<cols;x++)
    {
     // Each value is clamped and rounded to 0 or 1, and the rounding error is pushed to
     // unprocessed neighbours: 7/16 right, 3/16 below-left, 5/16 below and 1/16 below-right.
     double old=Math.Max(0,Math.Min(1,g[y,x])); double nw=old<0.5?0:1; double err=old-nw; g[y,x]=nw;
     Add(g,rows,cols,y,x+1,err*7.0/16.0);Add(g,rows,cols,y+1,x-1,err*3.0/16.0);Add(g,rows,cols,y+1,x,err*5.0/16.0);Add(g,rows,cols,y+1,x+1,err/16.0);
    }
   }
  }
  /// <summary>
  /// Neighbours outside the grid are ignored, so error at the edges is discarded.
  /// </summary>
  static void Add(double[,] g,int rows,int cols,int y,int x,double v){if(x>=0&&x<cols&&y>=0&&y<rows)g[y,x]+=v;}
 }
}
