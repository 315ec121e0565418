/*
 * Holds one encoded video frame's bytes, timestamp and keyframe flag.
 */
namespace Connect.VideoHost;

record EncodedFrame(byte[] Data, long Timestamp, bool KeyFrame);
