#!/usr/bin/env bash
# Makes a folder holding one sample project per package manager, from the samples of the resolver
# parts' tests, and prepares what each needs offline (as those tests do): Bower's installed
# components, the Ivy repository beside the Ivy project, a nuget.config with the machine's NuGet
# sources, the Maven settings at the folder's root, pip's wheel folder, the Carthage git
# repositories that stubs/github-api serves.
#   make-sample-folder.sh FOLDER
# FOLDER.tools beside it holds the wheels, the git repositories and a HOME for the tools.
set -euo pipefail
root="$(cd "$(dirname "$0")/../.." && pwd)"
samples="$root/tests"
folder="${1%/}"
tools="$folder.tools"
rm -rf "$folder" "$tools"
mkdir -p "$folder" "$tools/home"

cp -r "$samples/GoModules.Tests/Samples/GoModules" "$folder/go"
cp -r "$samples/SwiftPm.Tests/Samples/SwiftPm/App" "$folder/swift"
cp -r "$samples/Sbt.Tests/Samples/Sbt" "$folder/sbt"
cp -r "$samples/Gradle.Tests/Samples/Gradle" "$folder/gradle"
cp -r "$samples/Maven.Tests/Samples/Project" "$folder/maven"
mv "$folder/maven/.belvelio" "$folder/.belvelio"
cp -r "$samples/Nuget.Tests/Samples/Nuget" "$folder/nuget"
cp "$HOME/.nuget/NuGet/NuGet.Config" "$folder/nuget/nuget.config"
cp -r "$samples/NpmYarn.Tests/Samples/npm-lock" "$folder/npm"
cp -r "$samples/NpmYarn.Tests/Samples/yarn-workspaces" "$folder/yarn"
cp -r "$samples/Pip.Tests/Samples/app" "$folder/pip"
cp -r "$samples/Poetry.Tests/Samples" "$folder/poetry"
cp -r "$samples/Composer.Tests/Samples/Composer" "$folder/composer"
cp -r "$samples/Docker.Tests/Samples/Dockerfiles" "$folder/docker"
cp -r "$samples/Carthage.Tests/Samples/App" "$folder/ios"
cp -r "$samples/Bower.Tests/Samples/Bower" "$folder/bower"
(cd "$folder/bower/app" && PATH="$root/stubs/bower-dependency-tree:$PATH" bower install --offline --allow-root --silent)

# The Ivy repository that the sample's ivysettings.xml names (../repository).
mkdir -p "$folder/ivy"
cp -r "$samples/Ivy.Tests/Samples/Project" "$folder/ivy/project"
publish() {
    local module=$1 revision=$2 dependencies="" dependency
    shift 2
    for dependency in "$@"; do
        dependencies+="<dependency org=\"org.acme\" name=\"${dependency%%:*}\" rev=\"${dependency##*:}\"/>"
    done
    mkdir -p "$folder/ivy/repository/org.acme/$module/$revision"
    echo "<ivy-module version=\"2.0\"><info organisation=\"org.acme\" module=\"$module\" revision=\"$revision\"/><dependencies>$dependencies</dependencies></ivy-module>" \
        > "$folder/ivy/repository/org.acme/$module/$revision/ivy.xml"
    : > "$folder/ivy/repository/org.acme/$module/$revision/$module.jar"
}
publish core 1.0 util:1.0 log:1.2
publish util 1.0
publish util 2.0
publish log 1.2
publish testkit 3.1 util:1.0

# pip's index: the wheels of the sample packages and of Debian's pipdeptree.
/usr/bin/python3 "$root/stubs/pypi/wheelhouse" "$tools/wheels" --installed pipdeptree \
    "$samples"/Pip.Tests/Samples/packages/* > /dev/null

# The Carthage sample's GitHub repositories: one commit per "order.kind.name" folder, "release"
# an annotated tag, "tag" a lightweight tag.
for sample in "$samples"/Carthage.Tests/Samples/Repositories/*/*; do
    repository="$tools/repositories/$(basename "$(dirname "$sample")")/$(basename "$sample")"
    mkdir -p "$repository"
    git -C "$repository" init -q -b main
    day=1
    for commit in $(cd "$sample" && ls | sort); do
        IFS=. read -r _ kind name <<< "$commit"
        find "$repository" -maxdepth 1 -type f -delete
        cp "$sample/$commit"/* "$repository/" 2>/dev/null || true
        date="2024-01-$(printf %02d $day)T12:00:00Z"; day=$((day + 1))
        export GIT_AUTHOR_DATE="$date" GIT_COMMITTER_DATE="$date"
        git -C "$repository" -c user.name=sample -c user.email=sample@example.invalid add -A
        git -C "$repository" -c user.name=sample -c user.email=sample@example.invalid commit -q --allow-empty -m "$name"
        [ "$kind" = release ] && git -C "$repository" -c user.name=sample -c user.email=sample@example.invalid tag -a "$name" -m "$name"
        [ "$kind" = tag ] && git -C "$repository" tag "$name"
        true
    done
done
echo "$folder"
