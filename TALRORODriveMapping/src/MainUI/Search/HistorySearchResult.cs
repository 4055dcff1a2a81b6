/*
 * Caches the conditions and results of one search so that a repeated search can reuse them. Update
 * stores a condition set with its result list. GetResultList hands back that same list only when a
 * new condition set matches the stored one field by field; otherwise it returns a fresh empty
 * list. IsMatchPath checks only the folder path, ignoring case. lastRefreshTime is set once at
 * construction, and nothing here changes it.
 */
using TALRORO.APILibrary.API;
using TALRORO.APILibrary.MOD;
using TALRORO.DriveMapping.Code;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TALRORO.DriveMapping.MainUI.Search
{
    public class HistorySearchResult
    {
        // 当前文件夹搜索条件
        public SearchConditionInfo mConditionInfo = new SearchConditionInfo();

        // 搜索结果
        public List<SearchResultInfo> resultList = new List<SearchResultInfo>();

        // 最后更新时间
        public DateTime lastRefreshTime = DateTime.Now;

        public HistorySearchResult()
        {
           
        }

        // 判断是否匹配当前路径
        public bool IsMatchPath(string selectedCloudPath)
        {
            // 如果路径相同
            if (string.Compare(selectedCloudPath, mConditionInfo.SearchFolderPath, true) == 0)
            {
                return true;
            }

            return false;
        }

        // 获取结果列表; 如果不匹配，返回空列表
        public List<SearchResultInfo> GetResultList(SearchConditionInfo conditionInfo)
        {
            // Every mismatch returns this new empty list rather than null, so callers can iterate
            // the result without checking.
            List<SearchResultInfo> list = new List<SearchResultInfo>();

            if (conditionInfo == null)
            {
                return list;
            }

            // 如果路径不同
            if (string.Compare(conditionInfo.SearchFolderPath, mConditionInfo.SearchFolderPath, true) != 0)
            {
                return list;
            }

            // 如果名字不同
            if(string.Compare(conditionInfo.SearchName, mConditionInfo.SearchName, true) != 0)
            {
                return list;
            }

            // 如果云盘搜索不同
            if(conditionInfo.IsCloudSearch != mConditionInfo.IsCloudSearch)
            {
                return list;
            }


            // 是否筛选文件大小不同
            if (conditionInfo.IsFilterSize != mConditionInfo.IsFilterSize)
            {
                return list;
            }

            // 如果筛选了文件大小
            if (conditionInfo.IsFilterSize)
            {
                if (conditionInfo.MinSize != mConditionInfo.MinSize)
                {
                    return list ;
                }

                if(conditionInfo.MaxSize != mConditionInfo.MaxSize)
                {
                    return list ;
                }
            }

            // 是否修改筛选时间不同
            if(conditionInfo.IsFilterTime != mConditionInfo.IsFilterTime)
            {
                return list ;
            }

            // 如果筛选了时间
            if (conditionInfo.IsFilterTime)
            {
                if (conditionInfo.ModifyTimeStart != mConditionInfo.ModifyTimeStart)
                {
                    return list;
                }

                if(conditionInfo.ModifyTimeEnd != mConditionInfo.ModifyTimeEnd)
                {
                    return list;
                }
            }


            // A full match returns the stored list itself, not a copy, so changes the caller makes
            // also alter the cache.
            return resultList;
        }

        // 更新
        public void Update(SearchConditionInfo conditionInfo, List<SearchResultInfo> list )
        {
            mConditionInfo = conditionInfo;

            // Clear empties the previous list object before it is replaced, which also empties it
            // for any caller still holding it from GetResultList.
            resultList.Clear();

            resultList = list;
        }
    }
}
