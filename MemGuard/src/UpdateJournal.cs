/*
 * Persists the update state machine as update-state.txt, one field per line. Encode writes format
 * 2. Read accepts format 1, which has no reason field, or format 2, and returns an empty idle
 * journal when the file is absent. Read rejects any unknown phase or reason, malformed version and
 * digest pairs, and states whose pending and token fields disagree with the phase.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;
namespace CynoRen.MemGuard { internal sealed class UpdateJournal {
 internal string Current="",Previous="",Pending="",Phase="idle",Token="",Reason="",CurrentDigest="",PreviousDigest="",PendingDigest="";internal long MaxSequence;
 /// <summary>
 /// The trailing empty entry ends the text with a newline, so splitting it yields 12 fields with an
 /// empty last one.
 /// </summary>
 internal byte[] Encode(){return UpdateManifest.Utf8.GetBytes(String.Join("\n",new[]{"MEMGUARD-STATE-2",Phase,Current,CurrentDigest,Previous,PreviousDigest,Pending,PendingDigest,Token,MaxSequence.ToString(CultureInfo.InvariantCulture),Reason,""}));}
 /// <summary>
 /// The journal is read with a 4096-byte cap. Phases trial, ready and unknown need both a pending
 /// version and a "N"-format token. Phases idle, confirmed and rolled_back must have neither.
 /// </summary>
 internal static UpdateJournal Read(string root){string p=Path.Combine(root,"update-state.txt");if(!File.Exists(UpdateFiles.PathOf(p)))return new UpdateJournal();byte[] bytes=UpdateFiles.Read(p,4096);string[] r=UpdateManifest.Utf8.GetString(bytes).Split('\n');bool old=r.Length==11&&r[0]=="MEMGUARD-STATE-1"&&r[10]=="";if(!old&&(r.Length!=12||r[0]!="MEMGUARD-STATE-2"||r[11]!=""))throw new InvalidDataException("Повреждён журнал обновления / Update journal damaged");UpdateJournal s=new UpdateJournal{Phase=r[1],Current=r[2],CurrentDigest=r[3],Previous=r[4],PreviousDigest=r[5],Pending=r[6],PendingDigest=r[7],Token=r[8],MaxSequence=UpdateManifest.Number(r[9]),Reason=old?"":r[10]};if(s.Reason!=""&&s.Reason!="pending_rejected"&&s.Reason!="startup_unconfirmed"&&s.Reason!="startup_unknown"&&s.Reason!="existing_instance")throw new InvalidDataException("Причина обновления / Invalid update reason");if(s.Phase!="idle"&&s.Phase!="ready"&&s.Phase!="trial"&&s.Phase!="unknown"&&s.Phase!="confirmed"&&s.Phase!="rolled_back")throw new InvalidDataException("Состояние обновления / Invalid update state");CheckPair(s.Current,s.CurrentDigest);CheckPair(s.Previous,s.PreviousDigest);CheckPair(s.Pending,s.PendingDigest);Guid ignore;if(s.MaxSequence<0||(s.Token!=""&&!Guid.TryParseExact(s.Token,"N",out ignore)||((s.Phase=="trial"||s.Phase=="ready"||s.Phase=="unknown")&&(s.Pending==""||s.Token==""))||((s.Phase=="idle"||s.Phase=="confirmed"||s.Phase=="rolled_back")&&(s.Pending!=""||s.Token!=""))))throw new InvalidDataException("Несогласованный журнал / Inconsistent update journal");return s;}
 static void CheckPair(string v,string digest){if(v==""&&digest=="")return;Version actual;if(!Version.TryParse(v,out actual)||actual.Revision<0||actual.ToString(4)!=v||!UpdateFiles.IsHash(digest))throw new InvalidDataException("Версия журнала / Invalid journal version");}
}}
