/*
 * Turns an image into a relief mesh laid on a rectangle, using an ONNX depth-estimation model for
 * the depth values. SolveInstance reads the inputs and hands them to Solve, which checks the
 * rectangle, prepares the embedded runtime and model file, and loads a private copy of the image.
 * It then makes sure a shared inference session exists, and either reuses the cached
 * full-resolution depth map or runs the model and caches the result. The depth is resampled to the
 * mesh grid, normalized to 0..1, optionally inverted, smoothed and sharpened, then scaled into a
 * quad grid mesh, and a textured preview material is built alongside. The session and the depth
 * cache are static, so all instances of the component share them; creating the session and reading
 * or writing the cache happen under one lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace CncPath
{
    public class AIFace : GH_Component
    {
        /// <summary>
        /// Shared by every instance of the component; EnsureSession replaces it only when the
        /// native folder or the model path differs from the recorded pair below.
        /// </summary>
        private static InferenceSession session;
        private static string sessionNativeFolder;
        private static string sessionModelPath;

        /// <summary>
        /// Guards session creation and the cache fields so that concurrent solves see a consistent
        /// session and key/array pair.
        /// </summary>
        private static readonly object LockObject = new object();

        /// <summary>
        /// Model output resampled to the source image size, stored row-major as cacheW × cacheH.
        /// Because it does not depend on mesh settings, changing Resolution, Smooth, Detail, Height
        /// or Invert reuses it without running inference again.
        /// </summary>
        private static float[] cacheDepthFull;
        private static int cacheW;
        private static int cacheH;
        private static string cacheKey;

        /// <summary>
        /// Win32 call that adds a folder to the process DLL search path, so the native ONNX Runtime
        /// libraries in the runtime folder can be found when the session is created.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        public AIFace()
            : base("AIFace", "Face", "Creates a height mesh from an image using the embedded ONNX depth model.",
                   "CNC.Path", "Utility")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Generic so it can take a file path string, a Bitmap, or Grasshopper goo wrapping
            // either; GetBitmap and BuildCacheKey unwrap it.
            p.AddGenericParameter("Image", "I", "Image input. Use a file path string or a Bitmap.", GH_ParamAccess.item);
            // Generic so it can take a rectangle, Rectangle3d or closed planar curve, which
            // TryGetRectangle resolves in that order.
            p.AddGenericParameter("Rectangle", "R", "Target rectangle for the generated height mesh.", GH_ParamAccess.item);
            // Mapped non-linearly to a mesh column count of 140..1600 by ComputeMeshW.
            p.AddNumberParameter("Resolution", "Res", "Mesh resolution from 0 to 1. Higher values create denser meshes.", GH_ParamAccess.item, 0.35);
            p.AddNumberParameter("Height", "H", "Maximum relief height in model units.", GH_ParamAccess.item, 12.0);
            // Mapped to 0..6 box-blur passes in Solve.
            p.AddNumberParameter("Smooth", "S", "Smoothing amount from 0 to 1.", GH_ParamAccess.item, 0.25);
            // Mapped to unsharp-mask strength and blur radius in Solve.
            p.AddNumberParameter("Detail", "D", "Detail enhancement amount from 0 to 1.", GH_ParamAccess.item, 0.25);
            p.AddBooleanParameter("Invert", "Inv", "Invert the generated depth values.", GH_ParamAccess.item, false);
            // Acts as a gate: while false, Solve returns a status only and does no loading or
            // inference.
            p.AddBooleanParameter("Run", "Run", "Set true to run the AI depth model.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddMeshParameter("HeightMesh", "M", "Generated height mesh.", GH_ParamAccess.item);
            p.AddGenericParameter("PreviewMaterial", "Mat", "Preview material with the input image as texture.", GH_ParamAccess.item);
            p.AddTextParameter("Status", "Info", "Status, model, image, and mesh information.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object imageObject = null;
            object rectangleObject = null;
            double resolution = 0.35;
            double height = 12.0;
            double smooth = 0.25;
            double detail = 0.25;
            bool invert = false;
            bool run = false;

            // Image and rectangle are required; without either, the solve stops and no outputs are
            // set.
            if (!DA.GetData(0, ref imageObject)) return;
            if (!DA.GetData(1, ref rectangleObject)) return;
            DA.GetData(2, ref resolution);
            DA.GetData(3, ref height);
            DA.GetData(4, ref smooth);
            DA.GetData(5, ref detail);
            DA.GetData(6, ref invert);
            DA.GetData(7, ref run);

            Mesh heightMesh;
            object previewMaterial;
            string status;
            // Solve assigns all three outputs on every path; on failure the mesh and material stay
            // null and the status carries the reason.
            Solve(imageObject, rectangleObject, resolution, height, smooth, detail, invert, run, out heightMesh, out previewMaterial, out status);

            DA.SetData(0, heightMesh);
            DA.SetData(1, previewMaterial);
            DA.SetData(2, status);
        }

        private static void Solve(
            object imageInput,
            object rectangleInput,
            double resolution,
            double height,
            double smooth,
            double detail,
            bool invert,
            bool run,
            out Mesh heightMesh,
            out object previewMaterial,
            out string status)
        {
            heightMesh = null;
            previewMaterial = null;
            status = "";

            if (!run)
            {
                status = "Run=false";
                return;
            }

            // Out-of-range sliders are clamped rather than rejected.
            resolution = Clamp01(resolution);
            smooth = Clamp01(smooth);
            detail = Clamp01(detail);

            // A zero or negative height falls back to the default instead of producing a flat or
            // flipped relief.
            if (height <= 0.0) height = 12.0;

            Rectangle3d rectangle;
            if (!TryGetRectangle(rectangleInput, out rectangle))
            {
                status = "Rectangle invalid";
                return;
            }

            // Catches rectangles that converted successfully but are degenerate, with a zero width
            // or height.
            if (!rectangle.IsValid || rectangle.Width <= RhinoMath.ZeroTolerance || rectangle.Height <= RhinoMath.ZeroTolerance)
            {
                status = "Rectangle invalid";
                return;
            }

            double sizeX = rectangle.Width;
            double sizeY = rectangle.Height;
            Plane plane = rectangle.Plane;
            // Moves the origin to the rectangle's corner at minimum X and maximum Y, because the
            // mesh builder steps along +X and -Y, which puts image row 0 on the top edge. Example:
            // X [0,100], Y [0,50] puts the origin at plane point (0,50).
            plane.Origin = plane.PointAt(rectangle.X.Min, rectangle.Y.Max);

            string nativeFolder;
            string modelPath;
            try
            {
                // Any exception while preparing the embedded runtime or resolving the model path
                // is reported in status instead of propagating.
                EmbeddedRuntime.Ensure();
                nativeFolder = EmbeddedRuntime.RuntimeFolder;
                modelPath = EmbeddedRuntime.GetFilePath("model_q4f16.onnx");
            }
            catch (Exception ex)
            {
                status = "Embedded runtime failed: " + ex.GetType().Name + ": " + ex.Message;
                return;
            }

            if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
            {
                status = "Missing ONNX model: model_q4f16.onnx";
                return;
            }

            // GetBitmap returns a copy owned here, so every exit path below disposes it.
            Bitmap bitmap = GetBitmap(imageInput);
            if (bitmap == null)
            {
                status = "Image invalid. Use file path string or Bitmap.";
                return;
            }

            string sessionInfo;
            // Failure is reported through sessionInfo and leaves the shared session null, which is
            // checked next.
            EnsureSession(nativeFolder, modelPath, out sessionInfo);
            if (session == null)
            {
                bitmap.Dispose();
                status = "Session init failed: " + sessionInfo;
                return;
            }

            int imgW = bitmap.Width;
            int imgH = bitmap.Height;

            int inputW, inputH;
            // Read from model metadata, with a fallback of 518; independent of mesh size.
            GetModelInputSize(session, out inputW, out inputH);

            // The mesh grid depends only on Resolution and the image aspect ratio, not on the
            // model's input size.
            int meshW = ComputeMeshW(resolution);
            int meshH = ComputeMeshH(meshW, imgW, imgH);

            // The key combines the model path, image size and model input size with the image's
            // identity. For a file, that identity is its path, length and write time; for a
            // Bitmap, it is the object's identity hash.
            string key = BuildCacheKey(imageInput, modelPath, imgW, imgH, inputW, inputH);

            float[] depthFull = null;

            lock (LockObject)
            {
                // A cache hit shares the cached array rather than copying it. This is harmless
                // only because the steps below read it through ResizeBilinear into a new array and
                // never write to depthFull.
                if (cacheDepthFull != null && cacheKey == key && cacheW == imgW && cacheH == imgH)
                    depthFull = cacheDepthFull;
            }

            string depthInfo = "Depth: cached";
            if (depthFull == null)
            {
                // The input is stretched to the model size, so the image aspect ratio is not
                // preserved in the tensor.
                DenseTensor<float> input = MakeInputTensorDepthAnything(bitmap, inputW, inputH);

                string inName = null;
                // Only the first declared model input is fed.
                foreach (string name in session.InputMetadata.Keys)
                {
                    inName = name;
                    break;
                }

                if (string.IsNullOrWhiteSpace(inName))
                {
                    bitmap.Dispose();
                    status = "Depth: model input not found | " + sessionInfo;
                    return;
                }

                var inputs = new List<NamedOnnxValue>(1);
                inputs.Add(NamedOnnxValue.CreateFromTensor(inName, input));

                try
                {
                    // Disposing the outputs frees the native buffers, so the data is copied into
                    // managed arrays inside this block.
                    using (var outputs = session.Run(inputs))
                    {
                        Tensor<float> outTensor = null;
                        // Only the first output is read as depth.
                        foreach (var v in outputs)
                        {
                            outTensor = v.AsTensor<float>();
                            break;
                        }

                        if (outTensor == null)
                        {
                            bitmap.Dispose();
                            status = "Depth: no outputs | " + sessionInfo;
                            return;
                        }

                        int[] dims = TensorDimsToArray(outTensor);
                        float[] raw = TensorToArray(outTensor);
                        int depthH, depthW;
                        // Width and height come from the last two output dimensions, or from a
                        // square guess when those are missing or non-positive.
                        ExtractHW(dims, raw.Length, out depthW, out depthH);

                        // Upsampling to image size keeps the cached map usable for any mesh
                        // resolution.
                        depthFull = ResizeBilinear(raw, depthW, depthH, imgW, imgH);

                        // The cache holds a single entry, so a new key overwrites the previous
                        // image's depth.
                        lock (LockObject)
                        {
                            cacheDepthFull = depthFull;
                            cacheW = imgW;
                            cacheH = imgH;
                            cacheKey = key;
                        }

                        depthInfo = "Depth: ok";
                    }
                }
                catch (Exception ex)
                {
                    bitmap.Dispose();
                    status = "Depth: " + ex.GetType().Name + ": " + ex.Message + " | " + sessionInfo;
                    return;
                }
            }

            bitmap.Dispose();

            // This creates a new array, so the in-place steps below never touch the cached map.
            float[] depthMesh = ResizeBilinear(depthFull, imgW, imgH, meshW, meshH);

            float rawMin, rawMax;
            // rawMin and rawMax are taken from the mesh-sampled values and are only reported in
            // the status.
            Normalize01InPlace(depthMesh, out rawMin, out rawMax);

            if (invert)
                ApplyInvert(depthMesh);

            // Example: Smooth 0.25 gives 1.5, which Math.Round's default to-even rule turns into 2
            // passes; Smooth 0 skips blurring.
            int smoothPass = (int)Math.Round(smooth * 6.0);
            if (smoothPass > 0) BoxBlurInPlace(depthMesh, meshW, meshH, smoothPass);

            if (detail > 0.0)
            {
                // Strength grows linearly from 0.35 to 4.0 and blur passes from 1 to 3. Example:
                // Detail 0.25 gives amount 1.2625 and blurPass 1 + Round(0.5) = 1, because 0.5
                // rounds to even 0.
                float amount = (float)(0.35 + 3.65 * detail);
                int blurPass = 1 + (int)Math.Round(detail * 2.0);
                UnsharpInPlace(depthMesh, meshW, meshH, blurPass, amount);
            }

            // Ensures every value is in 0..1, so vertex heights stay within 0..Height above the
            // plane.
            Clamp01InPlace(depthMesh);

            // Each vertex rises depth × height along the plane normal; depth 1 reaches the full
            // Height input.
            heightMesh = BuildHeightMeshOnRectangle(depthMesh, meshW, meshH, plane, sizeX, sizeY, (float)height);

            // Built from the original input rather than the disposed copy, so the texture keeps
            // the image's own resolution.
            previewMaterial = BuildMaterialFromImage(imageInput);

            status = "OK"
                     + " | Resolution=" + resolution.ToString("0.###")
                     + " | Img=" + imgW + "x" + imgH
                     + " | In=" + inputW + "x" + inputH
                     + " | Mesh=" + meshW + "x" + meshH
                     + " | Rect=" + sizeX.ToString("0.###") + "x" + sizeY.ToString("0.###")
                     + " | Height=" + height.ToString("0.###")
                     + " | SmoothPass=" + smoothPass
                     + " | Detail=" + detail.ToString("0.###")
                     + " | RawMinMax=" + rawMin.ToString("0.###") + "," + rawMax.ToString("0.###")
                     + " | " + depthInfo
                     + " | " + sessionInfo;
        }

        /// <summary>
        /// Wraps the image as a white DisplayMaterial with the image as its bitmap texture. A file
        /// path is used directly; a Bitmap is first written as a PNG to the temp folder under a
        /// name derived from the object's identity hash, so the same object keeps reusing one file.
        /// Any exception or unsupported input yields null.
        /// </summary>
        private static object BuildMaterialFromImage(object imageInput)
        {
            try
            {
                // Unwraps goo so that wrapped strings and bitmaps are handled like raw ones.
                if (imageInput is IGH_Goo goo) imageInput = goo.ScriptVariable() ?? imageInput;
                string path = imageInput as string;
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    var mat = new DisplayMaterial(System.Drawing.Color.White);
                    mat.SetBitmapTexture(path, true);
                    return new GH_Material(mat);
                }

                Bitmap bmp = imageInput as Bitmap;
                if (bmp != null)
                {
                    string temp = Path.Combine(Path.GetTempPath(),
                        "cncpath_tex_" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(bmp) + ".png");

                    using (Bitmap copy = new Bitmap(bmp))
                        copy.Save(temp, ImageFormat.Png);

                    var mat = new DisplayMaterial(System.Drawing.Color.White);
                    mat.SetBitmapTexture(temp, true);
                    return new GH_Material(mat);
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns at once when the shared session already matches this folder and model. Otherwise
        /// it points the DLL search path at the folder, disposes any old session and creates a new
        /// one. The options use a single inter-op thread, intra-op threads equal to the processor
        /// count, and graph optimizations disabled. On any exception the session is left null and
        /// the message holds the exception type and text.
        /// </summary>
        private static void EnsureSession(string nativeFolder, string modelPath, out string message)
        {
            message = "";

            lock (LockObject)
            {
                try
                {
                    if (session != null
                        && sessionNativeFolder == nativeFolder
                        && sessionModelPath == modelPath)
                    {
                        message = "Session cached | Opt:DISABLE_ALL";
                        return;
                    }

                    // Recorded before creation. If creation then fails, session is null, so the
                    // cache check fails and the next call retries.
                    sessionNativeFolder = nativeFolder;
                    sessionModelPath = modelPath;

                    try
                    {
                        // A failure to set the DLL directory is ignored; session creation below
                        // reports any real load problem.
                        if (!string.IsNullOrWhiteSpace(sessionNativeFolder))
                            SetDllDirectory(sessionNativeFolder);
                    }
                    catch { }

                    var opt = new SessionOptions();
                    opt.InterOpNumThreads = 1;
                    opt.IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount);
                    opt.GraphOptimizationLevel = GraphOptimizationLevel.ORT_DISABLE_ALL;

                    // The old session is released before the replacement is built.
                    if (session != null)
                    {
                        session.Dispose();
                        session = null;
                    }

                    session = new InferenceSession(sessionModelPath, opt);

                    string inName = null;
                    // The first input and output names are only used in the status text.
                    foreach (string key in session.InputMetadata.Keys)
                    {
                        inName = key;
                        break;
                    }

                    string outName = null;
                    foreach (string key in session.OutputMetadata.Keys)
                    {
                        outName = key;
                        break;
                    }

                    message = "In:" + inName + " | Out:" + outName + " | Opt:DISABLE_ALL";
                }
                catch (Exception ex)
                {
                    if (session != null)
                    {
                        session.Dispose();
                        session = null;
                    }
                    message = ex.GetType().Name + ": " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Copies the tensor's dimensions into a plain int array for ExtractHW.
        /// </summary>
        private static int[] TensorDimsToArray(Tensor<float> tensor)
        {
            List<int> list = new List<int>(8);
            var dims = tensor.Dimensions;
            for (int i = 0; i < dims.Length; i++)
            {
                list.Add(dims[i]);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Tries each accepted form in turn: a Grasshopper rectangle, a Rectangle3d, a closed
        /// planar curve, and finally goo unwrapped through ScriptVariable, handled recursively. The
        /// recursion ends when unwrapping throws, returns null or returns the same object.
        /// </summary>
        private static bool TryGetRectangle(object rectangleObject, out Rectangle3d rectangle)
        {
            rectangle = Rectangle3d.Unset;

            if (rectangleObject == null) return false;

            GH_Rectangle goo = rectangleObject as GH_Rectangle;
            if (goo != null)
            {
                rectangle = goo.Value;
                return rectangle.IsValid;
            }

            if (rectangleObject is Rectangle3d)
            {
                rectangle = (Rectangle3d)rectangleObject;
                return rectangle.IsValid;
            }

            Curve curve = rectangleObject as Curve;
            if (curve != null && curve.IsClosed)
            {
                Plane pl;
                if (curve.TryGetPlane(out pl))
                {
                    BoundingBox bb = curve.GetBoundingBox(pl);
                    if (bb.IsValid)
                    {
                        // A closed planar curve becomes its bounding box in its own fitted plane,
                        // so a circle of radius 5 becomes a 10 × 10 rectangle.
                        rectangle = new Rectangle3d(pl, new Interval(bb.Min.X, bb.Max.X), new Interval(bb.Min.Y, bb.Max.Y));
                        return rectangle.IsValid;
                    }
                }
            }

            IGH_Goo gh = rectangleObject as IGH_Goo;
            if (gh != null)
            {
                object o = null;
                try { o = gh.ScriptVariable(); } catch { }
                if (o != null && o != rectangleObject) return TryGetRectangle(o, out rectangle);
            }

            return false;
        }

        /// <summary>
        /// Uses the last two dimensions of the first input as height and width when there are at
        /// least four and they are positive. Dynamic dimensions keep the 518 fallback.
        /// </summary>
        private static void GetModelInputSize(InferenceSession inferenceSession, out int w, out int h)
        {
            string inputName = null;
            foreach (string key in inferenceSession.InputMetadata.Keys)
            {
                inputName = key;
                break;
            }

            w = 518;
            h = 518;

            if (!string.IsNullOrWhiteSpace(inputName))
            {
                var dims = inferenceSession.InputMetadata[inputName].Dimensions;
                if (dims != null && dims.Length >= 4)
                {
                    int hh = dims[dims.Length - 2];
                    int ww = dims[dims.Length - 1];
                    if (ww > 0) w = ww;
                    if (hh > 0) h = hh;
                }
            }

            // Raises each side to at least 224, then rounds it up to a multiple of 14. Example:
            // 500 becomes 504, while 518 (37 × 14) stays as it is.
            w = SnapToMultiple(Math.Max(224, w), 14);
            h = SnapToMultiple(Math.Max(224, h), 14);
        }

        /// <summary>
        /// Redraws the bitmap stretched to w × h in 24-bit RGB and builds a [1,3,h,w] NCHW tensor.
        /// Each channel is scaled to 0..1 and then standardized with the per-channel mean and
        /// standard deviation below, in R, G, B plane order.
        /// </summary>
        private static DenseTensor<float> MakeInputTensorDepthAnything(Bitmap source, int w, int h)
        {
            Bitmap resized = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(resized))
            {
                g.DrawImage(source, 0, 0, w, h);
            }

            DenseTensor<float> data = new DenseTensor<float>(new[] { 1, 3, h, w });

            const float mean0 = 0.485f, std0 = 0.229f;
            const float mean1 = 0.456f, std1 = 0.224f;
            const float mean2 = 0.406f, std2 = 0.225f;

            BitmapData bd = resized.LockBits(
                new Rectangle(0, 0, w, h),
                ImageLockMode.ReadOnly,
                PixelFormat.Format24bppRgb);

            try
            {
                int stride = bd.Stride;
                int abs = Math.Abs(stride);
                // The buffer holds h rows of stride bytes each; the stride can include padding
                // past w × 3.
                byte[] buffer = new byte[abs * h];
                Marshal.Copy(bd.Scan0, buffer, 0, buffer.Length);

                // Rows run in parallel; each iteration writes only its own row's tensor elements.
                Parallel.For(0, h, y =>
                {
                    int row = y * stride;
                    for (int x = 0; x < w; x++)
                    {
                        int i = row + x * 3;
                        // Format24bppRgb stores bytes in blue, green, red order, so the channels
                        // are swapped into RGB here.
                        float b = buffer[i + 0] / 255f;
                        float gg = buffer[i + 1] / 255f;
                        float r = buffer[i + 2] / 255f;

                        data[0, 0, y, x] = (r - mean0) / std0;
                        data[0, 1, y, x] = (gg - mean1) / std1;
                        data[0, 2, y, x] = (b - mean2) / std2;
                    }
                });
            }
            finally
            {
                resized.UnlockBits(bd);
                resized.Dispose();
            }

            return data;
        }

        /// <summary>
        /// Lays out a w × h vertex grid row-major, with columns along the plane X axis and rows
        /// down the -Y axis from the origin, then joins neighbours into quads. The steps use w-1
        /// and h-1 so that the last column and row land exactly on the rectangle's far edges.
        /// Example: width 100 with w = 140 gives a step of about 0.719.
        /// </summary>
        private static Mesh BuildHeightMeshOnRectangle(float[] depth, int w, int h, Plane plane, double sizeX, double sizeY, float height)
        {
            double stepX = w <= 1 ? 1.0 : sizeX / (double)(w - 1);
            double stepY = h <= 1 ? 1.0 : sizeY / (double)(h - 1);

            Mesh mesh = new Mesh();

            int vCount = w * h;
            mesh.Vertices.Capacity = vCount;

            Point3d origin = plane.Origin;

            for (int j = 0; j < h; j++)
            {
                double y = j * stepY;
                for (int i = 0; i < w; i++)
                {
                    double x = i * stepX;
                    float z = depth[j * w + i] * height;

                    Point3d p = origin + plane.XAxis * x + plane.YAxis * (-y) + plane.ZAxis * z;
                    mesh.Vertices.Add(p);
                }
            }

            int quadW = w - 1;
            int quadH = h - 1;

            for (int j = 0; j < quadH; j++)
            {
                int row0 = j * w;
                int row1 = (j + 1) * w;

                for (int i = 0; i < quadW; i++)
                {
                    // The quad visits corners in the order (i,j), (i+1,j), (i+1,j+1), (i,j+1).
                    int a = row0 + i;
                    int b = row0 + i + 1;
                    int c = row1 + i + 1;
                    int d = row1 + i;
                    mesh.Faces.AddFace(a, b, c, d);
                }
            }

            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        /// <summary>
        /// Raising r to the power 2.15 keeps low settings coarse and spends most of the range near
        /// 1. Example: r = 0.35 gives t ≈ 0.1046, so 140 + 152.7 rounds to 293 and snaps to 294; r
        /// = 0 gives 140 and r = 1 gives 1600.
        /// </summary>
        private static int ComputeMeshW(double resolution)
        {
            double r = Clamp01(resolution);
            double t = Math.Pow(r, 2.15);

            int min = 140;
            int max = 1600;

            int value = (int)Math.Round(min + t * (max - min));
            return SnapToMultiple(Math.Max(min, value), 2);
        }

        /// <summary>
        /// Keeps the image aspect ratio with at least 80 rows, rounded up to even. Example: meshW
        /// 294 with a 1920 × 1080 image gives 165.375, which rounds to 165 and snaps to 166.
        /// </summary>
        private static int ComputeMeshH(int meshW, int imageW, int imageH)
        {
            double aspect = (double)imageH / Math.Max(1, imageW);
            int h = (int)Math.Round(meshW * aspect);
            return SnapToMultiple(Math.Max(80, h), 2);
        }

        /// <summary>
        /// Linearly maps the array's own minimum to 0 and maximum to 1. A flat map, with range at
        /// most 1e-9, is set entirely to 0.5. An empty array also takes that branch and is left
        /// unchanged.
        /// </summary>
        private static void Normalize01InPlace(float[] values, out float min, out float max)
        {
            min = float.PositiveInfinity;
            max = float.NegativeInfinity;

            for (int i = 0; i < values.Length; i++)
            {
                float v = values[i];
                if (v < min) min = v;
                if (v > max) max = v;
            }

            float range = max - min;
            if (range <= 1e-9f)
            {
                for (int i = 0; i < values.Length; i++) values[i] = 0.5f;
                return;
            }

            float invRange = 1f / range;
            float localMin = min;

            // Arrays above 200,000 values are processed in parallel; both branches give identical
            // results.
            if (values.Length > 200000)
            {
                Parallel.For(0, values.Length, i =>
                {
                    float v = (values[i] - localMin) * invRange;
                    if (v < 0f) v = 0f;
                    if (v > 1f) v = 1f;
                    values[i] = v;
                });
            }
            else
            {
                for (int i = 0; i < values.Length; i++)
                {
                    float v = (values[i] - localMin) * invRange;
                    if (v < 0f) v = 0f;
                    if (v > 1f) v = 1f;
                    values[i] = v;
                }
            }
        }

        /// <summary>
        /// Reflects values within 0..1, so 0.2 becomes 0.8.
        /// </summary>
        private static void ApplyInvert(float[] values)
        {
            if (values.Length > 200000)
            {
                Parallel.For(0, values.Length, i => { values[i] = 1f - values[i]; });
            }
            else
            {
                for (int i = 0; i < values.Length; i++) values[i] = 1f - values[i];
            }
        }

        /// <summary>
        /// Sharpens by adding the difference from a blurred copy, scaled by amount, then clamps to
        /// 0..1. Example: value 0.6, blur 0.5 and amount 1.2625 give 0.726.
        /// </summary>
        private static void UnsharpInPlace(float[] values, int w, int h, int blurPass, float amount)
        {
            float[] blur = new float[values.Length];
            Array.Copy(values, blur, values.Length);
            BoxBlurInPlace(blur, w, h, blurPass);

            if (values.Length > 200000)
            {
                Parallel.For(0, values.Length, i =>
                {
                    float mask = values[i] - blur[i];
                    float v = values[i] + mask * amount;
                    if (v < 0f) v = 0f;
                    if (v > 1f) v = 1f;
                    values[i] = v;
                });
            }
            else
            {
                for (int i = 0; i < values.Length; i++)
                {
                    float mask = values[i] - blur[i];
                    float v = values[i] + mask * amount;
                    if (v < 0f) v = 0f;
                    if (v > 1f) v = 1f;
                    values[i] = v;
                }
            }
        }

        private static void Clamp01InPlace(float[] values)
        {
            if (values.Length > 200000)
            {
                Parallel.For(0, values.Length, i =>
                {
                    float v = values[i];
                    if (v < 0f) v = 0f;
                    if (v > 1f) v = 1f;
                    values[i] = v;
                });
            }
            else
            {
                for (int i = 0; i < values.Length; i++)
                {
                    float v = values[i];
                    if (v < 0f) v = 0f;
                    if (v > 1f) v = 1f;
                    values[i] = v;
                }
            }
        }

        /// <summary>
        /// Each pass replaces every value with the mean of its 3 × 3 neighbourhood. At borders the
        /// indices clamp, so edge samples are counted repeatedly. Writing into temp keeps each pass
        /// reading only the previous pass's values; zero passes leave the array unchanged.
        /// </summary>
        private static void BoxBlurInPlace(float[] values, int w, int h, int passes)
        {
            float[] temp = new float[values.Length];

            for (int p = 0; p < passes; p++)
            {
                Parallel.For(0, h, y =>
                {
                    int y0 = Math.Max(0, y - 1);
                    int y1 = y;
                    int y2 = Math.Min(h - 1, y + 1);

                    int row0 = y0 * w;
                    int row1 = y1 * w;
                    int row2 = y2 * w;

                    for (int x = 0; x < w; x++)
                    {
                        int x0 = Math.Max(0, x - 1);
                        int x1 = x;
                        int x2 = Math.Min(w - 1, x + 1);

                        float sum =
                            values[row0 + x0] + values[row0 + x1] + values[row0 + x2] +
                            values[row1 + x0] + values[row1 + x1] + values[row1 + x2] +
                            values[row2 + x0] + values[row2 + x1] + values[row2 + x2];

                        temp[row1 + x] = sum / 9f;
                    }
                });

                // Copying back after each pass lets the next pass build on this one.
                Array.Copy(temp, values, values.Length);
            }
        }

        /// <summary>
        /// Corner-aligned bilinear resampling: the first and last target samples map exactly onto
        /// the first and last source samples. Example: with 4 source columns and 7 target columns,
        /// xScale is 0.5, so target x = 3 blends source columns 1 and 2 equally.
        /// </summary>
        private static float[] ResizeBilinear(float[] source, int sourceW, int sourceH, int targetW, int targetH)
        {
            float[] target = new float[targetW * targetH];

            // Any side of 1 or less returns an all-zero array. In Solve, normalization then turns
            // it into a flat 0.5 map.
            if (sourceW <= 1 || sourceH <= 1 || targetW <= 1 || targetH <= 1)
                return target;

            float xScale = (float)(sourceW - 1) / (targetW - 1);
            float yScale = (float)(sourceH - 1) / (targetH - 1);

            Parallel.For(0, targetH, y =>
            {
                float fy = y * yScale;
                int y0 = (int)Math.Floor(fy);
                // The Min keeps the neighbour index in range when the sample falls exactly on the
                // last row.
                int y1 = Math.Min(sourceH - 1, y0 + 1);
                float ty = fy - y0;

                int baseRow0 = y0 * sourceW;
                int baseRow1 = y1 * sourceW;
                int outRow = y * targetW;

                for (int x = 0; x < targetW; x++)
                {
                    float fx = x * xScale;
                    int x0 = (int)Math.Floor(fx);
                    int x1 = Math.Min(sourceW - 1, x0 + 1);
                    float tx = fx - x0;

                    float v00 = source[baseRow0 + x0];
                    float v10 = source[baseRow0 + x1];
                    float v01 = source[baseRow1 + x0];
                    float v11 = source[baseRow1 + x1];

                    float a0 = v00 + (v10 - v00) * tx;
                    float a1 = v01 + (v11 - v01) * tx;

                    target[outRow + x] = a0 + (a1 - a0) * ty;
                }
            });

            return target;
        }

        /// <summary>
        /// Copies the values in the tensor's enumeration order, which for a dense tensor is
        /// row-major, matching the index layout ResizeBilinear expects.
        /// </summary>
        private static float[] TensorToArray(Tensor<float> tensor)
        {
            float[] arr = new float[tensor.Length];
            int i = 0;
            foreach (float v in tensor) { arr[i] = v; i++; }
            return arr;
        }

        /// <summary>
        /// Treats the last two dimensions as height and width when both are positive. Otherwise it
        /// assumes a roughly square map: 268,324 values give 518 × 518.
        /// </summary>
        private static void ExtractHW(int[] dims, int length, out int w, out int h)
        {
            w = 0;
            h = 0;

            if (dims != null && dims.Length >= 2)
            {
                int h0 = dims[dims.Length - 2];
                int w0 = dims[dims.Length - 1];
                if (w0 > 0 && h0 > 0)
                {
                    w = w0;
                    h = h0;
                    return;
                }
            }

            int s = (int)Math.Round(Math.Sqrt(length));
            w = Math.Max(1, s);
            h = Math.Max(1, length / w);
        }

        /// <summary>
        /// Rounds up to the next multiple, so 293 becomes 294 for a multiple of 2 and 500 becomes
        /// 504 for 14; a multiple of 1 or less returns the value unchanged.
        /// </summary>
        private static int SnapToMultiple(int value, int multiple)
        {
            if (multiple <= 1) return value;
            int r = value % multiple;
            return r == 0 ? value : value + (multiple - r);
        }

        /// <summary>
        /// Any change to the model, the image size or the model input size changes the key. A file
        /// path adds its full path, length and last write time; a Bitmap adds its size and object
        /// identity; any other input only appends "|U".
        /// </summary>
        private static string BuildCacheKey(object imageInput, string modelPath, int imageW, int imageH, int inputW, int inputH)
        {
            string baseKey = modelPath + "|" + imageW + "x" + imageH + "|" + inputW + "x" + inputH;
            if (imageInput is IGH_Goo goo) imageInput = goo.ScriptVariable() ?? imageInput;

            string path = imageInput as string;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                try
                {
                    FileInfo fi = new FileInfo(path);
                    return baseKey + "|P|" + fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                }
                catch
                {
                    return baseKey + "|P|" + path;
                }
            }

            Bitmap bmp = imageInput as Bitmap;
            if (bmp != null)
                return baseKey + "|B|" + bmp.Width + "x" + bmp.Height + "|" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(bmp);

            return baseKey + "|U";
        }

        /// <summary>
        /// Always returns a new Bitmap owned by the caller: copying an input Bitmap lets Solve
        /// dispose it freely. Goo is unwrapped recursively until it yields something else. A
        /// missing file, a load failure or an unsupported type gives null.
        /// </summary>
        private static Bitmap GetBitmap(object imageInput)
        {
            if (imageInput == null) return null;

            IGH_Goo goo = imageInput as IGH_Goo;
            if (goo != null)
            {
                object v = null;
                try { v = goo.ScriptVariable(); } catch { }
                if (v != null && v != imageInput) return GetBitmap(v);
            }

            Bitmap bmp = imageInput as Bitmap;
            if (bmp != null) return new Bitmap(bmp);

            string path = imageInput as string;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                try { return new Bitmap(path); }
                catch { return null; }
            }

            return null;
        }

        private static double Clamp01(double value)
        {
            if (value < 0.0) return 0.0;
            if (value > 1.0) return 1.0;
            return value;
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load(GetType());

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// the same.
        /// </summary>
        public override Guid ComponentGuid => new Guid("79188D96-AE1A-4C83-A360-AEF4C39FA130");
    }
}
