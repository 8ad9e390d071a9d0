using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Debug;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Platforms.WinUi.Core;
using MvvmCross.ViewModels;
using MvvmCross.Views;
using MvxAdapter.Mvvm;
using NReco.Logging.File;
using System;
using System.IO;
using System.Reflection;
using XWinUI.Platform;

namespace MvxAdapter.Core;

/// <summary>
///     <see cref="MvxWindowsSetup{TApplication}"/> の<b>アプリケーション共通の base</b> です。
///     <para>
///         このクラスの責務:
///         Logger（Debug + ファイル）の構築と，IoC への既定サービス登録。
///     </para>
/// </summary>
/// <typeparam name="TApplication">IMvxApplication 実装型</typeparam>
public class WxSetup<TApplication> : MvxWindowsSetup<TApplication> where TApplication : class, IMvxApplication, new()
{
    public WxSetup()
    {
    }

    // ==============================================================
    // Logging 関連
    //
    // 派生クラスはこれらの仮想プロパティを override して出力先と文字列を上書きする。
    //
    //   - LogFileName      : ファイル名（拡張子除く）。既定は StorageProduct の小文字化，無ければ "app"。
    //   - StoragePublisher : `AppStoragePaths.Publisher` に反映（既定 null）。
    //   - StorageProduct   : `AppStoragePaths.Product` に反映（既定はエントリ Assembly 名）。
    //   - FileLogLevelFor  : カテゴリごとの File 出力最小レベル。既定は Warning。
    //
    // 出力先: LocalFolder/logs/{LogFileName}.log
    // ==============================================================

    protected virtual string LogFileName
        => StorageProduct?.ToLowerInvariant() ?? "app";

    protected virtual string? StoragePublisher => null;

    protected virtual string? StorageProduct => Assembly.GetEntryAssembly()?.GetName().Name;

    /// <summary>
    /// 派生して，特定カテゴリだけ出力レベルを変えたいとき等に使う。
    /// </summary>
    /// <param name="category">ロガーのカテゴリ名</param>
    /// <returns>ファイル出力する最小レベル</returns>
    protected virtual LogLevel FileLogLevelFor(string category) => LogLevel.Warning;

    /// <remarks>
    /// ILoggerFactory のみを生成し，ILoggerProvider は提供しません。
    /// </remarks>
    protected override ILoggerProvider CreateLogProvider() => null!;

    /// <summary>
    /// Publisher and Product are assigned before LoggerFactory.Create because the build callback
    /// composes the file path from AppStoragePaths.LocalFolder.
    /// </summary>
    protected override ILoggerFactory CreateLogFactory()
    {
        // ストレージ属性を Logger 構築より先に確定させる。
        AppStoragePaths.Publisher = StoragePublisher;
        AppStoragePaths.Product = StorageProduct;

        ILoggerFactory factory;
        // If building with file logging throws, a second factory is built with Debug only. That
        // fallback has no try of its own, so a failure there propagates.
        try
        {
            factory = LoggerFactory.Create(builder =>
            {
                // Debug: Visual Studio 出力ウィンドウ
                builder.AddDebug();

                AddRollingFileLogging(builder);
            });
        }
        catch (Exception)
        {
            // 構築に失敗した場合は Debug 出力のみで継続する。
            factory = LoggerFactory.Create(builder =>
            {
                builder.AddDebug();
            });
        }

        // 解決した ILoggerFactory を静的ホルダに保持する。
        LoggerContext.Factory = factory;
        return factory;
    }

    /// <summary>
    ///     ファイルログ（サイズ上限付きロールオーバー）を ILoggingBuilder へ登録する。
    ///     出力先は `LocalFolder/logs/{LogFileName}.log`。
    /// </summary>
    private void AddRollingFileLogging(ILoggingBuilder builder)
    {
        try
        {
            var logDir = Path.Combine(AppStoragePaths.LocalFolder, "logs");
            Directory.CreateDirectory(logDir);

            // This filter applies only to FileLoggerProvider, so Debug output keeps the default
            // filtering. With the default Warning, Information and below never reach the file.
            builder.AddFilter<FileLoggerProvider>((category, level) => level >= FileLogLevelFor(category));
            builder.AddFile(
                Path.Combine(logDir, LogFileName + ".log"),
                options =>
                {
                    options.Append = true;
                    // 10L keeps the product in long: 10 * 1024 * 1024 = 10,485,760 bytes per file.
                    options.FileSizeLimitBytes = 10L * 1024 * 1024; // 10 MB
                    // With the 10 MB limit this keeps about ten files of 10 MB each for one
                    // LogFileName.
                    options.MaxRollingFiles = 10;
                    // 書き込みに失敗したら別名の新しいファイルへ切り替える。
                    options.HandleFileError = (err) => err.UseNewLogFileName(Path.Combine(logDir, $"{LogFileName}-{Guid.NewGuid():N}.log"));
                });
        }
        catch (Exception)
        {
            // パス組立・IO のいずれの失敗もロガー起動を阻害しない。
        }
    }

    /// <summary>
    /// For example, "MainPage" and "MainView" both map to the ViewModel name built from "Main".
    /// </summary>
    protected override IMvxNameMapping? CreateViewToViewModelNaming()
    {
        // View 名の末尾 "View" / "Page" を除いた名前で ViewModel を対応付ける。
        return new MvvmCross.ViewModels.MvxPostfixAwareViewToViewModelNameMapping("View", "Page");
    }

    protected override void RegisterDefaultSetupDependencies(IMvxIoCProvider iocProvider)
    {
        // ==============================================================
        // DI登録
        // ==============================================================

        base.RegisterDefaultSetupDependencies(iocProvider);

        // Single instances: BaseViewPage and WxViewModelLocator both fetch the cache through
        // GetSingleton, so they must share this one registration.
        iocProvider.RegisterSingleton<IViewModelCache>(new ViewModelCache());
        iocProvider.RegisterSingleton<XWinUI.Services.IUiDispatcher>(new XWinUI.Services.UiDispatcher());
    }
}
