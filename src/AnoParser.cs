/*
 * Turns a raw byte stream into Sample snapshots. Feed appends bytes to a shared buffer under a
 * lock and calls TryFrame until it reports no more progress. TryFrame resyncs to a 0xAB or 0xAA
 * header, sizes the frame, checks its checksum and passes good frames to Decode. Decode updates
 * one reused Sample in place, stamps it with stopwatch time, raises SampleReady with a Clone, then
 * clears the per-frame Has flags. 0xAB frames carry a 16-bit little-endian length and two running
 * checksums; 0xAA frames carry a one-byte length and a single sum.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace WaterRocketGroundStation {
public class AnoParser {
 /// <summary>
 /// The buffer keeps unconsumed bytes between Feed calls. The current sample is reused across
 /// frames, so any field a frame does not write keeps its value from earlier frames.
 /// </summary>
 readonly List<byte> buffer=new List<byte>();readonly Stopwatch clock=Stopwatch.StartNew();readonly Sample current=new Sample();
 public int ValidFrames,BadFrames;public event Action<Sample> SampleReady;
 /// <summary>
 /// SampleReady handlers run on the calling thread while this lock is still held, because Decode is
 /// reached from inside the loop.
 /// </summary>
 public void Feed(byte[] bytes){lock(buffer){buffer.AddRange(bytes);while(TryFrame()){}}}
 /// <summary>
 /// Returns true when the buffer changed and another pass may help, and false when it must wait for
 /// more bytes. For a short 0xAA frame with n=3, total is 8: id at 2, length at 3, payload at 4..6
 /// and sum at 7. For 0xAB with length bytes 0x0C,0x00, n=12 and total is 20: id at 3, payload from
 /// 6, checks at 18..19. A bad checksum drops only the first byte so that a header inside it can
 /// still sync. A short tail skips ahead only if a complete valid frame follows.
 /// </summary>
 bool TryFrame(){int s=buffer.FindIndex(x=>x==0xAB||x==0xAA);if(s<0){buffer.Clear();return false;}if(s>0)buffer.RemoveRange(0,s);if(buffer.Count<4)return false;bool ext=buffer[0]==0xAB;int n,total,id;if(ext){if(buffer.Count<6)return false;n=buffer[4]|buffer[5]<<8;if(n>4096){buffer.RemoveAt(0);BadFrames++;return true;}total=n+8;id=buffer[3];}else{n=buffer[3];total=n+5;id=buffer[2];}if(buffer.Count<total){int next=FindCompleteFrameStart();if(next<0)return false;buffer.RemoveRange(0,next);BadFrames++;return true;}var f=buffer.Take(total).ToArray();bool ok;if(ext){byte a=0,b=0;for(int i=0;i<total-2;i++){a+=f[i];b+=a;}ok=(a==f[total-2]&&b==f[total-1]);}else{byte sum=0;for(int i=0;i<total-1;i++)sum+=f[i];ok=(sum==f[total-1]);}if(!ok){buffer.RemoveAt(0);BadFrames++;return true;}buffer.RemoveRange(0,total);ValidFrames++;int o=ext?6:4;bool little=ext;Decode(id,f,o,n,little);return true;} 

 // 只有在后续截断子帧边界存在完整 ANO 尾巴时才发起同步，避免有效首字节被截断的子包误判。
 int FindCompleteFrameStart()
 {
  // The scan starts at 1 to pass over the stalled header. s+5 is the smallest short-frame size.
  for(int s=1;s+5<=buffer.Count;s++)
  {
   bool ext=buffer[s]==0xAB;
   if(!ext && buffer[s]!=0xAA) continue;
   if(ext && s+8>buffer.Count) continue;
   int payload=(int)(ext ? (buffer[s+4]|(uint)buffer[s+5]<<8) : buffer[s+3]);
   int total=payload+(ext?8:5);
   if(payload>4096 || s+total>buffer.Count) continue;
   byte sumA=0,sumB=0;
   // For short frames only sumA is compared, which is the same plain byte sum TryFrame uses. sumB,
   // the sum of running sums, is checked only for 0xAB frames.
   for(int i=s;i<s+total-(ext?2:1);i++){sumA+=buffer[i];sumB+=sumA;}
   if(sumA!=buffer[s+total-(ext?2:1)]) continue;
   if(ext && sumB!=buffer[s+total-1]) continue;
   return s;
  }
  return -1;
 }

 /// <summary>
 /// Byte order follows the frame kind. For example, bytes 0x01,0x02 read as 258 big-endian and 513
 /// little-endian.
 /// </summary>
 short I16(byte[] b,int i,bool little){return little?(short)(b[i]|b[i+1]<<8):(short)(b[i]<<8|b[i+1]);}int I32(byte[] b,int i,bool little){return little?b[i]|b[i+1]<<8|b[i+2]<<16|b[i+3]<<24:b[i]<<24|b[i+1]<<16|b[i+2]<<8|b[i+3];}
 /// <summary>
 /// Always reads little-endian whatever the frame kind, and reverses the bytes on big-endian hosts.
 /// </summary>
 float F32(byte[] b,int i){byte[] t=new byte[4];Array.Copy(b,i,t,0,4);if(!BitConverter.IsLittleEndian)Array.Reverse(t);return BitConverter.ToSingle(t,0);}
 /// <summary>
 /// Dispatches on id, byte order and a minimum payload length. The mask is reset so that it marks
 /// only what this frame wrote. A frame that matches no branch still publishes with mask 0, and any
 /// exception is counted as a bad frame.
 /// </summary>
 void Decode(int id,byte[] f,int o,int n,bool little){try{current.UpdatedMask=0;
  if(id==0x01 && !little && n>=12)
  {
   // AP_IMU / ANO：Angle[3] + alt_cm(AP_BARO_ALT)
   for(int i=0;i<3;i++)current.Angle[i]=I16(f,o+i*2,false)/100.0;
   // 32-bit big-endian value divided by 100, so 12345 becomes 123.45.
   current.Position[2]=I32(f,o+6,false)/100.0;
   current.UpdatedMask|=0x01|0x40;
  }
  else if(id==0x01 && little && n>=12)
  {
   // 兼容旧私有格式：角速度
   for(int i=0;i<3;i++)current.Rate[i]=I16(f,o+6+i*2,true);
   current.UpdatedMask|=0x02;
  }
  else if(id==0x02 && !little && n>=12)
  {
   // AP_IMU / ANO：Acceleration[3] + Gyro[3] + Mag[3]
   for(int i=0;i<3;i++)current.Acceleration[i]=I16(f,o+i*2,false)/16384.0*9.81;
   for(int i=0;i<3;i++)current.Rate[i]=I16(f,o+6+i*2,false)/131.0;
   current.UpdatedMask|=0x06;
   if(ProtocolProfile.IncludePwmMag && n>=18)
   {
    for(int i=0;i<3;i++)current.Mag[i]=I16(f,o+12+i*2,false);
    current.UpdatedMask|=0x200000;
   }
  }
  else if(id==0x03 && !little && n>=20)
  {
   // AP_RCChannels / ANO：RCIn[10], Aileron/Elevator/Rudder
   int g;for(g=0;g<10;g++)current.Sbus[g]=I16(f,o+g*2,false);current.HasSbus=true;current.UpdatedMask|=0x20;
   // Channels 2, 3 and 1 feed setpoints 0, 1 and 2 as (ch−1500)·45/500, clamped to ±45. A value of
   // 1750 gives 22.5, and 2100 gives 54, which is clamped to 45.
   int[] map={2,3,1};for(int i=0;i<3;i++)current.Setpoint[i]=Math.Max(-45.0,Math.Min(45.0,(current.Sbus[map[i]]-1500.0)*45.0/500.0));
  }
  else if(id==0x03 && little)
  {
   // 兼容旧私有格式：飞控输出角 3×i16
   int p=little && n>=8 && f[o]==1 ? o+1 : o; if(p+5<o+n){for(int i=0;i<3;i++)current.Angle[i]=I16(f,p+i*2,little)/100.0;current.UpdatedMask|=1;}
  }
  else if(id==0x05 && little && n>=4){current.Position[2]=I32(f,o,true)/100.0;current.UpdatedMask|=0x40;}
  else if(id==0x07 && little && n>=6){for(int i=0;i<3;i++)current.Velocity[i]=I16(f,o+i*2,little)/100.0;current.UpdatedMask|=0x40;}
  else if(id==0x21 && little && n>=8){current.Torque[0]=I16(f,o,little);current.Torque[1]=I16(f,o+2,little);current.Torque[2]=I16(f,o+6,little);current.UpdatedMask|=8;}
  else if(id==0x30 && little && n>=22){
   // Divided by 1e7, so 1234567890 becomes 123.456789.
   current.Longitude=I32(f,o+2,little)/1e7; current.Latitude=I32(f,o+6,little)/1e7;
   current.Position[2]=I32(f,o+10,little)/100.0;
   current.Velocity[0]=I16(f,o+14,little)/100.0;current.Velocity[1]=I16(f,o+16,little)/100.0;current.Velocity[2]=I16(f,o+18,little)/100.0;
   // Both flags are set only when both coordinates are nonzero.
   current.HasGps=current.HasDifferentialGps=(current.Longitude!=0&&current.Latitude!=0);current.UpdatedMask|=0x40;
  }
  else if(id==0x33 && !little && n>=6)
  {
   current.Position[0]=I16(f,o,false)/100.0;
   current.Position[1]=I16(f,o+2,false)/100.0;
   current.Position[2]=I16(f,o+4,false)/100.0;
   current.HasDifferentialGps=true;current.UpdatedMask|=0x40;
  }
  else if(ProtocolProfile.IncludePwmMag && id==0xF0 && !little && n>=8){for(int i=0;i<4;i++)current.Pwm[i]=f[o+i*2]<<8|f[o+i*2+1];current.UpdatedMask|=0x100000;}
  else if(id>=0xF1 && id<=0xFC && !little && n>=4){int i=id-0xF1;current.UserData[i]=I32(f,o,false)/1000.0;current.UpdatedMask|=1<<(8+i);}
  else if(id>=0xF1 && id<=0xFA && little && n>=36){
   // 兼容旧私有格式：3角、3角速度、3力矩浮点
   for(int i=0;i<3;i++)current.Angle[i]=F32(f,o+i*4);for(int i=0;i<3;i++)current.Rate[i]=F32(f,o+12+i*4);for(int i=0;i<3;i++)current.Torque[i]=F32(f,o+24+i*4);current.UpdatedMask|=11;
  }
  else if(id>=0xF1 && id<=0xFC){int i=id-0xF1;if(little && n>=4){current.UserData[i]=F32(f,o);current.UpdatedMask|=1<<(8+i);}}
 current.T=clock.Elapsed.TotalSeconds;current.FrameId=id;SampleReady?.Invoke(Clone(current));
  // The flags are cleared so that the next sample reports them only if its own frame sets them.
  current.HasGps=false;current.HasDifferentialGps=false;current.HasSbus=false;}catch{BadFrames++;}}
 /// <summary>
 /// Copies every array so that subscribers hold a snapshot that later frames cannot change.
 /// </summary>
 static Sample Clone(Sample a){var b=new Sample{T=a.T,Latitude=a.Latitude,Longitude=a.Longitude,HasGps=a.HasGps,HasDifferentialGps=a.HasDifferentialGps,HasSbus=a.HasSbus,FrameId=a.FrameId,UpdatedMask=a.UpdatedMask};Array.Copy(a.Angle,b.Angle,3);Array.Copy(a.Rate,b.Rate,3);Array.Copy(a.Torque,b.Torque,3);Array.Copy(a.Position,b.Position,3);Array.Copy(a.Velocity,b.Velocity,3);Array.Copy(a.Acceleration,b.Acceleration,3);Array.Copy(a.Pwm,b.Pwm,4);Array.Copy(a.Mag,b.Mag,3);Array.Copy(a.UserData,b.UserData,12);Array.Copy(a.Setpoint,b.Setpoint,3);Array.Copy(a.Sbus,b.Sbus,10);return b;}
}}
