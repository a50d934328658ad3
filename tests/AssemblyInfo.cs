using Xunit;

// 各パートのテストはレジストリや一時フォルダなどプロセス共通の状態を使うため、順に実行する
[assembly: CollectionBehavior(DisableTestParallelization = true)]
