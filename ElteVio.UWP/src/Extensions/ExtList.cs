/*
 * Collection helpers that copy a sequence into an ObservableCollection, join received data parts
 * in TimeCode order into one decoded string, append a part only when no equal part exists, and
 * trim slashes from paths.
 */
using ElteVio.UWP.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace ElteVio.UWP.Extensions
{
    public static class ExtList
    {
        /// <summary>
        /// This one lock is shared by every call to ConcatDataPart, whatever list is passed, so the
        /// check and the add cannot interleave.
        /// </summary>
        private static object syncObject = new object();

        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> enumerable)
        {
            var observableCollection = new ObservableCollection<T>();
            foreach (var item in enumerable)
                observableCollection.Add(item);
            return observableCollection;
        }


        /// <summary>
        /// 수신한 데이터의 본문을 시간순으로 정렬 후 합쳐 문자열로 만들어 반환한다.
        /// </summary>
        public static string CombineData(this IEnumerable<ReceivedDataPart> data)
        {
            if (data == null || !data.Any()) return null;

            var bytes = new List<byte>();

            /// 이미 정제된 데이터이니 OrderBy정도면 충분.
            foreach (var part in data.OrderBy(d => d.TimeCode))
            {
                // Parts without data are skipped, and the rest keep their time order.
                if (!part.HasData) continue;
                bytes.AddRange(part.Data);
            }

            // The encoding comes from the first part in input order, not the earliest TimeCode,
            // and it decodes all the bytes.
            var encoding = data.FirstOrDefault()?.EncodingType;
            return encoding.GetString(bytes.ToArray());
        }

        /// <summary>
        /// 데이터의 끝 부분에 데이터를 이어붙이는 방식.
        /// </summary>
        public static bool ConcatDataPart(this IList<ReceivedDataPart> data, ReceivedDataPart dataPart)
        {
            lock(syncObject)
            {
                // A part is a duplicate when both its TimeCode and its StringData match an entry;
                // the return value tells the caller whether it was added.
                if(!data.Any(part => part.TimeCode == dataPart.TimeCode && part.StringData == dataPart.StringData))
                {
                    data.Add(dataPart);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public static string GetPurePath(this string path)
        {
            if (String.IsNullOrEmpty(path)) return path;
            // Leading and trailing slashes are stripped and inner ones stay, so "//a/b/" becomes
            // "a/b".
            return path.TrimStart('/').TrimEnd('/');
        }
    }
}
